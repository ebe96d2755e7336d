/*
 * Turns a program's constraints into a set of boolean clauses, searches that set for satisfying
 * assignments, and reads each assignment back as a set of facts per unknown. A full run (genVC)
 * resets the shared clause set and queues equivalence-class, loop-class and program constraints on
 * the thread pool. An incremental run (genIncrVC) queues only the given constraints plus
 * equivalence classes and adds to the existing set, so a full run must come first. Clauses come
 * back through addToVC, which BoolInterp receives as a callback; addToVC keeps small clauses in
 * _VCs and writes large ones to a .vc file. In multi-threaded mode addToVC also periodically wakes
 * computeDecided, which records which variables are already forced true or false. Boolean
 * variables are named from an unknown's ID and a fact's ID and recorded in VARS, so solutions and
 * debug output can map them back.
 */
using BELRETIX.Belrifen.ProgramDS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;
using System.IO;

namespace BELRETIX.Belrifen.Domains.Paths
{
    public class CnstrSolver
    {
        private VCSemantics Program;
        /// <summary>
        /// Maps each boolean variable made by getBoolVar back to its unknown and fact. It is filled
        /// under lock by getBoolVar, never cleared in this class, and read by destructBVar.
        /// </summary>
        private Dictionary<Variable, Pair<Unknown, Fact>> VARS;
        /// <summary>
        /// Clause set of the current run: created by genVC, filled by addToVC under lock, and
        /// extended in place by genIncrVC, which does not create it.
        /// </summary>
        private Set<Expr> _VCs;

        /// <summary>
        /// Clauses whose disjunction size exceeds this value go to the overflow file instead of
        /// _VCs. Sizes are never negative, so with the default -1 every clause is written to the
        /// file until the setter sets 0 or more.
        /// </summary>
        private int cnstrArthIntrpThresh = -1;
        public int CnstrArithInterpretThreshold { set { cnstrArthIntrpThresh = value; } }
        private bool debugMode = false;
        public bool DebugMode { get { return debugMode; } set { debugMode = value; } }
        private Dictionary<Cnstr, List<Expr>> _OriginVC; // <Constraints f() -> OriginVC> constraint, for which the _VC is being generated. [For Debugging]
        // Maintain this only for non-FUV variables. (Note: The FUV variables have *structural* preds.)
        private Map<Unknown, Set<Fact>> _PRESENT;
        /// <summary>
        /// Rebuilt by computeDecided: per unknown, the facts whose variables the partial check
        /// found forced true; ABSENT holds those forced false, and undecided facts are in neither.
        /// </summary>
        public Map<Unknown, Set<Fact>> PRESENT { get { return _PRESENT; } }
        private Map<Unknown, Set<Fact>> _ABSENT;
        public Map<Unknown, Set<Fact>> ABSENT { get { return _ABSENT; } }

        // Multithreaded vars.
        private uint _AddEpoch; // Tracks the number of constraints added.
        /// <summary>
        /// Opened with truncation by the constructor and genVC, and in append mode by genIncrVC, so
        /// incremental clauses follow those of the last full run; each generation closes it once
        /// its workers finish.
        /// </summary>
        private StreamWriter vcOverflowFile; // Write constraints to this file once they overflow.
        private String vcFilename;
        /// <summary>
        /// Recreated before each generation; waitForWorkers blocks until it is set.
        /// </summary>
        public ManualResetEvent EndEvent;
        /// <summary>
        /// One event per item queued by genIncrVC: program constraints first, then equivalence
        /// classes.
        /// </summary>
        public ManualResetEvent[] EndAllEvents;
        /// <summary>
        /// Set by addToVC once enough clauses have arrived; handed, together with computeDecided,
        /// to the PartialComputer that waitForWorkers starts.
        /// </summary>
        ManualResetEvent CheckPartialEvent;
        /// <summary>
        /// Waited on and released only in single-threaded mode; see AcquireBaton.
        /// </summary>
        Mutex Baton;
        private bool singleThreaded = false;
        public bool SingleThreaded { set { singleThreaded = value; } }

        /// <summary>
        /// When false, EnumerateSolutions returns after the first model without blocking it or
        /// looking for more.
        /// </summary>
        private bool doEnumerateSolutions = false;
        public bool DoEnumerateSolutions { set { doEnumerateSolutions = value; } }

        public Map<Unknown, Set<Fact>> FACTS { get; set; }
        public CnstrSolver(VCSemantics vcProg)
        {
            Program = vcProg;
            FACTS = Program.AllFacts;
            VARS = new Dictionary<Variable, Pair<Unknown, Fact>>();
            // The overflow file takes the program's file name plus a .vc suffix; any existing file
            // is deleted and a new empty one is opened.
            vcFilename = vcProg.Filename + ".vc";
            if (File.Exists(vcFilename))
                File.Delete(vcFilename);
            vcOverflowFile = new StreamWriter(vcFilename);
            vcOverflowFile.NewLine = "\r\n";
        }

        public void ReevaluateAllFacts(Map<Unknown, Set<Fact>> map)
        {
        }

        /// <summary>
        /// Full run: genVC builds the clauses from all program constraints, then EnumerateSolutions
        /// searches them; both phases are timed under the same tag. numClauses counts only the
        /// clauses kept in _VCs, not those written to the overflow file.
        /// </summary>
        public List<Solution> Solve(int maxNumSoln, out long rednTime, out long solvTime, out long numClauses) {
            GlobalStopwatch.Start(_SolveTimerTag);
            var vcs = genVC();
            GlobalStopwatch.Stop(_SolveTimerTag);
            rednTime = GlobalStopwatch.ElapsedMilliseconds(_SolveTimerTag);
            // Solve the constraint.
            GlobalStopwatch.Start(_SolveTimerTag);
            var sols = EnumerateSolutions(vcs, maxNumSoln);
            GlobalStopwatch.Stop(_SolveTimerTag);
            solvTime = GlobalStopwatch.ElapsedMilliseconds(_SolveTimerTag);
            numClauses = vcs.Count;
            return sols;
        }

        /// <summary>
        /// Incremental run: adds clauses for CECnstr and the equivalence classes to the set left by
        /// an earlier full Solve, because genIncrVC reuses _VCs rather than creating it.
        /// </summary>
        public List<Solution> Solve(List<Cnstr> CECnstr, int maxNumSoln,
            out long rednTime, out long solvTime, out long numClauses)
        {
            GlobalStopwatch.Start(_SolveIncrTag);
            var vcs = genIncrVC(CECnstr);
            GlobalStopwatch.Stop(_SolveIncrTag);
            rednTime = GlobalStopwatch.ElapsedMilliseconds(_SolveIncrTag);
            // Solve the constraint.
            GlobalStopwatch.Start(_SolveIncrTag);
            var sols = EnumerateSolutions(vcs, maxNumSoln);
            GlobalStopwatch.Stop(_SolveIncrTag);
            solvTime = GlobalStopwatch.ElapsedMilliseconds(_SolveIncrTag);
            numClauses = vcs.Count;
            return sols;
        }

        /// <summary>
        /// Works on a copy, so blocking clauses added here never reach _VCs. Each round asks the
        /// prover for a model, turns it into a Solution, then adds the negation of that model, so
        /// the next model must differ in at least one variable not named fv-.
        /// </summary>
        private List<Solution> EnumerateSolutions(Set<Expr> programVCs, int maxNumSoln)
        {
            int numSols = 0;
            Solution sol = null;
            Dictionary<Variable, bool> sat;
            var solver = BooleanProver.GetInstance();
            var returnValue = new List<Solution>();
            Set<Expr> constraints = new HybridSet<Expr>(programVCs);

            string OUTLINE = new string('=', 69);
            Console.WriteLine(OUTLINE + "\n" + "ENUMERATING SOLS" + "\n" + OUTLINE);
            // Post-increment counts tries. With maxNumSoln 2, rounds run while numSols is 0 and
            // then 1, and the third test (2 < 2) stops the loop. With 0 or less the list comes
            // back empty without calling the prover. The loop also ends as soon as the prover
            // check returns false.
            while ((numSols++ < maxNumSoln) && solver.CheckAndGenerateSAT(constraints, out sat))
            {
                returnValue.Add(sol = reconstructSolution(sat));
                // The break comes before printing, so with enumeration off the single solution is
                // returned without being printed.
                if (!doEnumerateSolutions) {
                	break;
				}
                Console.WriteLine(OUTLINE + "\n" + "Solution {0}:\n", numSols);
                Console.WriteLine(sol.ToString());
                constraints.Add(negatedSol(sat));
            }
            return returnValue;
        }

        /// <summary>
        /// Builds not(l1 and l2 ...), where each li is the variable if it is true in the model and
        /// its negation if it is false; fv- variables are left out. Example: b1.2 true and b1.3
        /// false give not(b1.2 and not b1.3).
        /// </summary>
        private Expr negatedSol(Dictionary<Variable, bool> sat)
        {
            // Function to negate the conjunction of sol and return an expression.
            // Drop the FUV variables, so the input expr need not be normalized wrt them.
            // Used when we need to enumerate solutions.
            ExpressionFactory ef = ExpressionFactory.GetInstance();
            OperatorsFactory of = OperatorsFactory.GetInstance();
            List<Expr> conjunctions = new List<Expr>();
            foreach (Variable v in sat.Keys)
            {
                if (v.Name.StartsWith("fv-"))
                    continue;
                Unknown n;
                Fact fact;
                destructBVar(v, out n, out fact);
                conjunctions.Add(sat[v] ? v : ef.GetCompoundExpr(of.NegOp, v));
            }
            return ef.GetCompoundExpr(of.NegOp, ef.GetCompoundExpr(of.AndOp, conjunctions));
        }

        /// <summary>
        /// Prints each unknown's facts against the expected ones: shared facts are plain, facts
        /// only in factsMap are prefixed x, and facts only in the expected map are prefixed -. An
        /// unknown with no expected entry, or any unknown when expectedMap is null, is compared
        /// with itself, so it shows no x or - lines.
        /// </summary>
        public void printNodePredicates(bool strict, Map<Unknown, Set<Fact>> factsMap, Map<Unknown, Set<Fact>> expectedMap)
        {
            bool anomolousBehavior = false;
            string OUTLINE = new string('-', 79) + "\n";
            string output = OUTLINE;
            foreach (var node in factsMap.Keys)
            {
                output += "Node " + node + ":\n";
                bool missingFromExpected = expectedMap != null && !expectedMap.ContainsKey(node);
                Set<Fact> expectedFacts = (expectedMap == null || missingFromExpected) ? factsMap[node] : expectedMap[node];
                Set<Fact> commonFacts = factsMap[node] & expectedFacts;
                Set<Fact> missing = expectedFacts - commonFacts;
                Set<Fact> extra = factsMap[node] - commonFacts;
                if (missingFromExpected)
                    output += "(missing from expected)\n";
                foreach (var f in commonFacts)
                    output += "\t" + f + "\n";
                foreach (var f in extra)
                    output += "x\t" + f + "\n";
                foreach (var f in missing)
                    output += "-\t" + f + "\n";
                output += OUTLINE;
                // Differences count only in strict mode. However, whenever expectedMap is given, a
                // differing number of unknowns throws below in either mode.
                anomolousBehavior |= (strict && (missing.Count != 0 || extra.Count != 0));
            }
            Console.WriteLine(output);
            if (anomolousBehavior || (expectedMap != null && factsMap.Count != expectedMap.Count))
                throw new InvalidSolutionException();
        }

        /// <summary>
        /// Turns a model into a Solution: each true variable not named fv- adds its fact to its
        /// unknown's set. Example: b1.2 true, b1.3 false and b2.4 false give unknown 1 the set
        /// {fact 2} and unknown 2 the default true fact. A null model gives an empty Solution.
        /// </summary>
        private Solution reconstructSolution(Dictionary<Variable, bool> sat)
        {
            // FUV variables have an explicit [not] so their solution just reduces to a consistent template.
            // Hence the normalize function can drop them.
            Solution returnValue = new Solution();
            if (sat != null)
            {
                Unknown n;
                Fact fact;
                Set<Unknown> nodes = new HybridSet<Unknown>();
                // Extract the known assignments.
                foreach (Variable v in sat.Keys)
                {
                    if (v.Name.StartsWith("fv-"))
                        continue;
                    destructBVar(v, out n, out fact);
                    nodes.Add(n);
                    if (sat[v])
                    {
                        if (!returnValue.Map.ContainsKey(n))
                            returnValue.addMap(n, new HybridSet<Fact>());
                        returnValue.Map[n].Add(fact);
                    }
                }
                // Add a TRUE assignment in for vars that do not have assignment, but are still present as variables.
                Set<Unknown> sparseNodes = nodes - new HybridSet<Unknown>(returnValue.Map.Keys);
                // These are unknowns that occur in the model but got no true variable; an
                // UnknownExpression here throws, and every other unknown gets the single TRUE
                // fact.
                foreach (var node in sparseNodes)
                {
                    Console.WriteLine("Assigning default [true] to {0}", node);
                    if (node is UnknownExpression)
                        throw new System.Exception("How did an expression not get assigned a predicate?");
                    returnValue.addMap(node, new HybridSet<Fact>() { Fact.GetFact(AbstractElementUtils.GetTrue().ToAbstractElement(false)) });
                }
            }
            return returnValue;
        }

        private void printOutVarMapping()
        {
            Console.WriteLine("** Boolean variable mappings:");
            foreach (Variable v in VARS.Keys)
                Console.WriteLine(v + " = " + VARS[v].L + " -> " + VARS[v].R);
        }

        // <summary>
        // This is an ugly piece of code because it had to fit with the testing framework.
        // </summary>
        public void addToVC(Set<Expr> constraints, Cnstr pc)
        {
            // The lock shares _VCs, the overflow writer and _AddEpoch with the other callers of
            // this callback and with computeDecided.
            lock (this){
                // isTooBig routes each clause: small ones join _VCs, while large ones are written
                // in inline form to the overflow file and are not part of the set
                // EnumerateSolutions searches.
                foreach (Expr expr in constraints)
                    if (isTooBig(expr))
                        vcOverflowFile.WriteLine(ExprGetter.ToInlineString(expr));
                    else
                        _VCs.Add(expr);
                // Bookkeeping.
                if (!singleThreaded) {
                    // The epoch counts every clause passed in, whether kept or written out.
                    // Example: if PARENT_EPOCH were 100, batches of 60 and 50 reach 110, which
                    // sets CheckPartialEvent and resets the count to 0, so the 10 extra clauses
                    // are not carried forward.
                    _AddEpoch += (uint) constraints.Count;
                    if (_AddEpoch >= MultiThreadedParams.PARENT_EPOCH) {
                        _AddEpoch = 0;
                        CheckPartialEvent.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Compares the disjunction size from getArithmeticInterpretation with the threshold;
        /// expressions that are not compound count as 0.
        /// </summary>
        private bool isTooBig(Expr expr)
        {
            return getArithmeticInterpretation(expr) > cnstrArthIntrpThresh;
        }

        /// <summary>
        /// Returns the literal count of a clause-shaped expression and 0 for any shape that
        /// isDisjunction rejects. It throws wherever isDisjunction meets an operator it does not
        /// handle.
        /// </summary>
        private int getArithmeticInterpretation(Expr expr)
        {
            if (expr is CompoundExpression)
            {
                CompoundExpression ce = expr as CompoundExpression;
                int disjCnt;
                if (isDisjunction(ce, out disjCnt))
                    return disjCnt;
            }
            return 0;
        }

        /// <summary>
        /// Sizes the forms that amount to one disjunction. For a implies b it adds the left
        /// conjuncts to the right disjuncts; an Or counts its arguments; not(And) counts the And's
        /// arguments. Example: (x and y) implies (p or q or r) gives 2 + 3 = 5, and not(x and y and
        /// z) gives 3. Iff, And and literals give false with 0; any other operator is printed and
        /// throws NotImplementedException.
        /// </summary>
        private bool isDisjunction(CompoundExpression ce, out int disjCnt)
        {
            CompoundExpression inner;
            if (ce.Operator is ImpliesOperator)
            {
                int lhsSize, rhsSize;
                // An implication with other shapes on its sides, such as an Or on the left, gives
                // false and 0, so it stays in _VCs whenever the threshold is 0 or more.
                if (isLiteralOrConjunction(ce.Arguments[0], out lhsSize)
                      && isLiteralOrDisjunction(ce.Arguments[1], out rhsSize))
                {
                    disjCnt = lhsSize + rhsSize;
                    return true;
                }
                else
                {
                    disjCnt = 0;
                    return false;
                }
            }
            else if (ce.Operator is OrOperator)
            {
                disjCnt = ce.Arguments.Count;
                return true;
            }
            else if (ce.Operator is NegationOperator
                    && (ce.Arguments[0] is CompoundExpression)
                    && ((inner = ce.Arguments[0] as CompoundExpression).Operator is AndOperator))
            {
                disjCnt = inner.Arguments.Count;
                return true;
            }
            else if (ce.Operator is IffOperator || ce.Operator is AndOperator || isLiteral(ce))
            {
                disjCnt = 0;
                return false;
            }
            else
            {
                // Reached for shapes such as a negated Or or a doubly negated variable; the
                // expression is printed before the throw.
                Console.WriteLine("COMPOUNDEXPR: " + ce);
                throw new NotImplementedException();
            }
        }


        private bool isLiteralOrConjunction(Expr lhs, out int size)
        {
            return isLiteralOrSpecificExpr(lhs, typeof(AndOperator), out size);
        }

        private bool isLiteralOrDisjunction(Expr rhs, out int size)
        {
            return isLiteralOrSpecificExpr(rhs, typeof(OrOperator), out size);
        }

        /// <summary>
        /// A literal counts as size 1. A compound counts its arguments only when its operator's
        /// exact runtime type equals reqdType, so a subclass of that operator type does not match.
        /// Anything else that is not compound, such as a constant, throws.
        /// </summary>
        private bool isLiteralOrSpecificExpr(Expr lhs, Type reqdType, out int size)
        {
            if (isLiteral(lhs))
            {
                size = 1;
                return true;
            }
            else
            {
                if (!(lhs is CompoundExpression))
                    throw new Exception("Unreachable");
                // Must be an And or Or compound expr.
                CompoundExpression ce = lhs as CompoundExpression;
                if (ce.Operator.GetType().Equals(reqdType))
                {
                    size = ce.Arguments.Count;
                    return true;
                }
                else
                {
                    size = 0;
                    return false;
                }
            }
        }

        /// <summary>
        /// A literal is a variable or the negation of a variable; not(not x) does not count as one.
        /// </summary>
        private bool isLiteral(Expr l)
        {
            CompoundExpression ce;
            return (l is Variable) || (l is CompoundExpression
                                        && (ce = l as CompoundExpression).Operator is NegationOperator
                                            && ce.Arguments[0] is Variable);
        }

        // <summary>
        // Incremental compilation: Generates CNF (set of constraints) of the
        // boolean query, with a concrete fact abstraction. And adds the new
        // CNF-ied constraints to the global _VC variable.
        // </summary>
        private Set<Expr> genIncrVC(List<Cnstr> constraints)
        {
            // Opens in append mode, so the file keeps the overflowed clauses of the last full run;
            // _VCs is likewise reused, not reset.
            vcOverflowFile = new StreamWriter(vcFilename, true);
            vcOverflowFile.NewLine = "\r\n";
            // Reset counter to 0.
            _AddEpoch = 0;
            // Fresh events and a fresh mutex for this run; the previous ones are replaced.
            EndEvent = new ManualResetEvent(false);
            CheckPartialEvent = new ManualResetEvent(false);
            Baton = new Mutex(false);
            CallBacks_SAT Callbacks = new CallBacks_SAT(addToVC, AcquireBaton, ReleaseBaton);

            // The baton is held while BoolInterp is built and the work is queued. In
            // single-threaded mode, any caller of the AcquireBaton callback waits on the mutex
            // until ReleaseBaton below.
            AcquireBaton();
            BoolInterp BI = new BoolInterp(this, Callbacks);

            // This caps both the worker and the I/O completion threads of the process-wide .NET
            // thread pool, not just this run's threads.
            ThreadPool.SetMaxThreads(MultiThreadedParams.NUM_WORKERS, MultiThreadedParams.NUM_WORKERS);
            EquivalenceClass eqClasses = new EquivalenceClass(Program);

            // Enqueue the requests.
            BI.TotalCnstr = constraints.Count + eqClasses.Count;
            // TotalCnstr equals the number of items queued below; unlike genVC, no loop classes
            // are included.
            BI.CnstrFinished = 0;

            // Setup individual events.
            EndAllEvents = new ManualResetEvent[constraints.Count + eqClasses.Count];
            // Example: 3 constraints and 2 equivalence classes give slots 0-2 to the constraints
            // and 3-4 to the classes, each event reachable from its item through the two
            // dictionaries handed to BI.
            Dictionary<Cnstr, ManualResetEvent> cnstrEndEvents = new Dictionary<Cnstr, ManualResetEvent>();
            for (int i = 0; i < constraints.Count; ++i)
            {
                EndAllEvents[i] = new ManualResetEvent(false);
                cnstrEndEvents[constraints[i]] = EndAllEvents[i];
            }
            // Keyed by Cnstr, so if the same constraint appears twice in the list, only the last
            // event is reachable. The earlier one would never be set, and the wait below would not
            // return.
            BI.EndEventCallback = cnstrEndEvents;
            Dictionary<EquivalenceClass.EqClassCnstr, ManualResetEvent> eqClassEndEvents = new Dictionary<EquivalenceClass.EqClassCnstr, ManualResetEvent>();
            for (int i = 0; i < eqClasses.Count; ++i)
            {
                EndAllEvents[constraints.Count + i] = new ManualResetEvent(false);
                eqClassEndEvents[eqClasses.Constraints[i]] = EndAllEvents[constraints.Count + i];
            }
            BI.EqClassEndEventCallback = eqClassEndEvents;

            foreach (EquivalenceClass.EqClassCnstr eqClass in eqClasses.Constraints)
            {
                Console.WriteLine("Queueing {0} to threadpool", eqClass.Type);
                ThreadPool.QueueUserWorkItem(BI.GetEqClassVC, eqClass);
            }
            foreach (Cnstr pc in constraints)
            {
                Console.WriteLine("Queueing {0} to threadpool", pc);
                ThreadPool.QueueUserWorkItem(BI.GetVC, pc);
            }

            // After the release, waitForWorkers blocks on EndEvent, and then every per-item event
            // is awaited, so each item has signalled before the writer is closed and _VCs is
            // returned.
            ReleaseBaton();
            waitForWorkers();
            foreach (ManualResetEvent ev in EndAllEvents)
                ev.WaitOne();
            vcOverflowFile.Close();
            return _VCs;
        }

        /// <summary>
        /// Full generation. Under the lock it clears _VCs, PRESENT, ABSENT, _OriginVC and the epoch
        /// and truncates the overflow file; it then queues all work and waits. VARS is kept, so
        /// variable names stay mapped across runs.
        /// </summary>
        private Set<Expr> genVC()
        {
            lock (this)
            {
                _VCs = new HybridSet<Expr>();
                _ABSENT = new Map<Unknown, Set<Fact>>();
                _PRESENT = new Map<Unknown, Set<Fact>>();
                _OriginVC = new Dictionary<Cnstr, List<Expr>>();
                _AddEpoch = 0;
                vcOverflowFile.Close();
                vcOverflowFile = new StreamWriter(vcFilename);
                vcOverflowFile.NewLine = "\r\n";
            }
            EndEvent = new ManualResetEvent(false);
            CheckPartialEvent = new ManualResetEvent(false);
            Baton = new Mutex(false);

            CallBacks_SAT Callbacks = new CallBacks_SAT(addToVC, AcquireBaton, ReleaseBaton);

            // As in genIncrVC, the baton is held while BoolInterp is built and setupEqClasses
            // queues the work.
            AcquireBaton();
            BoolInterp BI = new BoolInterp(this, Callbacks);

            ThreadPool.SetMaxThreads(MultiThreadedParams.NUM_WORKERS, MultiThreadedParams.NUM_WORKERS);
            setupEqClasses(BI); // Also queues the remaining constr off the ThreadPool.

            ReleaseBaton();

            waitForWorkers();
            vcOverflowFile.Close();

            Console.WriteLine("#*#*#*#* Parent terminated. Children sent back {0} constraints with average #vars={1}.", _VCs.Count, countAvgSize(_VCs));
            return _VCs;
        }

        /// <summary>
        /// Sets TotalCnstr to the sum of program constraints, equivalence-class items and
        /// loop-class items, and resets CnstrFinished before queuing. Work is queued in this order:
        /// equivalence classes, loop classes, then program constraints.
        /// </summary>
        private void setupEqClasses(BoolInterp BI)
        {
            EquivalenceClass eqClasses = new EquivalenceClass(Program);
            LoopClass loopClass = new LoopClass(Program);

            // Enqueue the requests.
            BI.TotalCnstr = Program.Constraints.Constraints.Count + eqClasses.Count + loopClass.Count;
            BI.CnstrFinished = 0;
            queueEqClassCnstr(eqClasses, BI);
            queueLoopClassCnstr(loopClass, BI);
            queueProgramConstraints(Program.Constraints.Constraints, BI);
        }

        private void queueEqClassCnstr(EquivalenceClass eqClass, BoolInterp BI)
        {
            foreach (EquivalenceClass.EqClassCnstr eqClassCnstr in eqClass.Constraints)
            {
                Console.WriteLine("Queueing {0} to threadpool", eqClassCnstr.Type);
                ThreadPool.QueueUserWorkItem(BI.GetEqClassVC, eqClassCnstr);
            }
        }

        private void queueLoopClassCnstr(LoopClass lClass, BoolInterp BI)
        {
            foreach (LoopClass.LoopClassCnstr loopClassCnstr in lClass.Constraints)
            {
                Console.WriteLine("Queueing {0} to threadpool", loopClassCnstr.Type);
                ThreadPool.QueueUserWorkItem(BI.GetLoopClassVC, loopClassCnstr);
            }
        }

        // Add the atomic constraints.
        // _VCs is already synchronized.
        private void queueProgramConstraints(List<Cnstr> uniqueCnstr, BoolInterp BI)
        {
            foreach (var pc in uniqueCnstr)
            {
                Console.WriteLine("Queueing {0} to threadpool", pc.ID);
                ThreadPool.QueueUserWorkItem(BI.GetVC, pc);
            }
        }

        /// <summary>
        /// Mean number of variables per clause; for example, clauses with 2, 3 and 4 variables give
        /// 3.0.
        /// </summary>
        private float countAvgSize(Set<Expr> set)
        {
            float numV = 0;
            foreach (var expr in set)
                numV += ExprGetter.GetVariables(expr).Count;
            numV /= set.Count;
            return numV;
        }

        /// <summary>
        /// In multi-threaded mode, runs a PartialComputer built from CheckPartialEvent and
        /// computeDecided on its own thread for the whole wait. After EndEvent is set, that thread
        /// is interrupted and joined; the interrupt surfaces as ThreadInterruptedException only
        /// while the thread blocks, and the lambda swallows it so the thread ends quietly.
        /// </summary>
        private void waitForWorkers()
        {
            Thread ComputeDecidedThread = null;
            if (!singleThreaded)
            {
                PartialComputer pc = new PartialComputer(CheckPartialEvent, computeDecided);
                ComputeDecidedThread = new Thread(() => { try { pc.Spin(); } catch (ThreadInterruptedException) { } });
                ComputeDecidedThread.Start();
            }
            // And wait for the threads to terminate.
            EndEvent.WaitOne(-1, true);
            if (!singleThreaded && ComputeDecidedThread != null)
            {
                ComputeDecidedThread.Interrupt();
                ComputeDecidedThread.Join();
                Console.WriteLine("Parent killed partial computer");
            }
        }

        /// <summary>
        /// In single-threaded mode the mutex admits one holder at a time; in multi-threaded mode
        /// only the Z3 instance is fetched. Pair each call with ReleaseBaton on the same thread,
        /// because a Mutex can only be released by the thread that owns it.
        /// </summary>
        public void AcquireBaton()
        {
            if (singleThreaded)
                Baton.WaitOne();
            Z3TheoremProver.GetInstance();
        }

        /// <summary>
        /// In single-threaded mode the partial check runs here, while the mutex is still held,
        /// because no PartialComputer thread exists in that mode. The Z3 instance is released in
        /// both modes, the mutex only in single-threaded mode.
        /// </summary>
        public void ReleaseBaton()
        {
            if (singleThreaded)
            {
                computeDecided();
            }
            Console.WriteLine("In releaseBaton");
            Z3TheoremProver.ReleaseInstance();
            if (!singleThreaded)
                return;
            Baton.ReleaseMutex();
        }

        /// <summary>
        /// Takes a snapshot of _VCs and of the known variables under the lock, asks the prover
        /// which variables every model must fix, and rebuilds PRESENT and ABSENT from the answer.
        /// Variables the check leaves out end up in neither map. If the snapshot is unsatisfiable,
        /// debugUnsatToFile dumps the clauses and the exception is passed on.
        /// </summary>
        public void computeDecided()
        {
            Dictionary<Variable, bool> partialSAT;
            List<Dictionary<Variable, bool>> alphaSols;
            List<Variable> undecided;
            Set<Expr> vc;
            int count, threshold;
            lock (this)
            {
                Console.Write("Num VCs: " + _VCs.Count);
                Console.Write(debugMode ? "\n" : "\r");
                // The copy gives the prover a fixed set while workers keep adding to _VCs.
                vc = new HybridSet<Expr>(_VCs);
                undecided = VARS.Keys.ToList();
                try
                {
                    partialSAT = BooleanProver.GetInstance().CheckPartial(vc);
                }
                catch (UnsatisfiableException e)
                {
                    debugUnsatToFile(vc);
                    throw e;
                }
                // IMPORTANT: the <bool> values is overloaded. It may be convenient to have
                // it refer to the assignments of <Unknown,Fact> pairs. However, if there are
                // two occurances of a Unknwon,Fact pair in an expression, it may be valid
                // to have them fail each individually. For example, they could conflict with
                // one another. Should this situation ever arrise, and there were it to be a
                // correct solution, some asinine results may be produced jus to appease the
                // particular values of bool.
                _PRESENT = new Map<Unknown, Set<Fact>>();
                _ABSENT = new Map<Unknown, Set<Fact>>();
                foreach (Variable k in undecided)
                    if (partialSAT.ContainsKey(k))
                        tag(partialSAT[k] ? _PRESENT : _ABSENT, k);
                // For snapshots of more than 0x7FFF clauses, it also counts up to 10 models; the
                // count is only logged.
                if (vc.Count > 0x7FFF)
                {
                    threshold = 10;
                    count = BooleanProver.GetInstance().GetAtmostKSols(vc, threshold, out alphaSols);
                    if (count < threshold)
                        Console.WriteLine("# Sols less than threshold.");
                }
            }
            // The debug listing runs outside the lock on the local copies. Each decided variable
            // is removed from undecided, so the second list shows only the variables the check did
            // not fix.
            if (debugMode && partialSAT.Keys.Count != 0)
            {
                Console.WriteLine("*********** Partial Sols vs All: " +
                                                    partialSAT.Keys.Count + " vs. " +
                                                    undecided.Count);
                if (partialSAT.Keys.Count == undecided.Count)
                    Console.WriteLine("*********** ALL HAVE BEEN DECIDED ***********");
                Console.WriteLine("*********** Partial solution:");
                foreach (Variable v in partialSAT.Keys)
                {
                    Unknown n;
                    Fact fact;
                    destructBVar(v, out n, out fact);
                    Console.WriteLine("\t" + n + (partialSAT[v] ? ":+: " : ":-: ") + fact);
                    undecided.Remove(v);
                }
                Console.WriteLine("*********** Undecided:");
                foreach (Variable v in undecided)
                {
                    Unknown n;
                    Fact fact;
                    destructBVar(v, out n, out fact);
                    Console.WriteLine("\t" + n + ": " + fact);
                }
            }
        }

        /// <summary>
        /// Writes every clause in predicate form to Unsatisfiable.txt, then evaluates each clause
        /// under the expected solution and writes the false ones to Unsatisfiable.falseSet.txt.
        /// Those are the clauses that rule the expected answer out. Throws if a clause has a
        /// variable outside the expected assignment or does not reduce to a boolean constant.
        /// </summary>
        private void debugUnsatToFile(Set<Expr> vcs)
        {
            string s = "";
            foreach (Expr e in vcs)
                s += (PredInterp(e)) + "\n";
            writeToFile("Unsatisfiable.txt", s);
            // Isolate the clauses that are inconsistent with the expected sol.
            Map<Variable, bool> expectedSAT = getExpectedSATSoln(); // this includes all the FUVs in the VC.
            Set<Variable> knownVars = new HybridSet<Variable>();
            knownVars.AddAll(expectedSAT.Keys);
            Map<Expr, bool> evalVal = new Map<Expr, bool>();
            foreach (Expr vCnstr in vcs) {
                Set<Variable> vars = ExprGetter.GetVariableSet(vCnstr) - knownVars;
                if (vars.Count != 0) // There maybe more vars here than in expectedSAT
                    throw new Exception("Contains invalid");
                Expr evalExpr = ExprGetter.SubstituteVar(vCnstr, expectedSAT);
                if (!(evalExpr is ConstantExpr<bool>))
                    throw new Exception("Not fully evaluated.");
                evalVal.Add(vCnstr, (evalExpr as ConstantExpr<bool>).Value);
            }
            // Eval the false ones.
            Set<Expr> unsatConstr = new HybridSet<Expr>();
            foreach (Expr c in evalVal.Keys) {
                if (!evalVal[c])
                    unsatConstr.Add(c);
            }
            s = "";
            foreach (Expr e in unsatConstr)
                s += (PredInterp(e)) + "\n";
            writeToFile("Unsatisfiable.falseSet.txt", s);
        }

        /// <summary>
        /// For each unknown in the expected solution, sets each candidate fact's variable true
        /// exactly when that unknown's expected facts include it. Example: candidates {f1, f2} with
        /// expected {f2} make f1's variable false and f2's true.
        /// </summary>
        private Map<Variable, bool> getExpectedSATSoln()
        {
            Map<Variable, bool> satMap = new Map<Variable, bool>();
            var exptdSoln = Program.ExpectedSoln;
            foreach (var n in Program.ExpectedSoln.Keys)
            {
                bool addTrue = false;
                foreach (var fact in FACTS[n])
                {
                    satMap.Add(getBoolVar(n, fact) as Variable, addTrue || exptdSoln[n].Contains(fact));
                }
            }
            return satMap;
        }
        #region Puppies (not what you think)
        /// <summary>
        /// Replaces the file with content followed by one CRLF line ending; the name is resolved
        /// against the current directory.
        /// </summary>
        private void writeToFile(string filename, string content)
        {
            if (File.Exists(filename)) File.Delete(filename);
            StreamWriter writer = new StreamWriter(filename);
            writer.NewLine = "\r\n";
            writer.WriteLine(content);
            writer.Close();
        }

        private ICollection<Expr> getSmallChange(Variable ith, EqList<Variable> bvars, Set<Expr> T, bool weaken)
        		{
        			ExpressionFactory EF = ExpressionFactory.GetInstance();
        			OperatorsFactory OF = OperatorsFactory.GetInstance();
        			Operator implies = OF.ImpliesOp;
        			Operator neg = OF.NegOp; // For f = [not] ith
        			Operator and = OF.AndOp;
        			List<Expr> small = new List<Expr>();
        			Expr f, r;
        			Variable newBit = EF.GetFreshVariable() as Variable;
        			small.Add (weaken ? EF.GetCompoundExpr(neg, newBit) : newBit);
        			f = weaken ? ith : EF.GetCompoundExpr(neg, ith);
        			Expr tConj = EF.GetCompoundExpr(and, T.ToList());
        			Expr tWithBit = ExprGetter.SubstituteExpr(tConj, ith, newBit);
        			small.Add(EF.GetCompoundExpr(implies, f, EF.GetCompoundExpr(neg, tWithBit)));
        			return small;
        		}

        private Map<Unknown, EqList<Variable>> getNodeVars(List<Unknown> nodes)
        {
            Map<Unknown, EqList<Variable>> ret = new Map<Unknown, EqList<Variable>>();
            ExpressionFactory ef = ExpressionFactory.GetInstance();
            foreach (Unknown n in nodes)
            {
                if (FACTS[n].Count == 0)
                    continue;
                // Paranoia, Force list, have it be in the same order as the FACTS[n] set.
                EqList<Variable> vars = new EqList<Variable>();
                foreach (Fact fact in FACTS[n])
                    vars.Add(getBoolVar(n, fact) as Variable);
                ret.Add(n, vars);
            }
            return ret;
        }

        /// <summary>
        /// Adds the variable's fact to its unknown's set in map, creating the set on first use.
        /// </summary>
        private void tag(Map<Unknown, Set<Fact>> map, Variable v)
        {
            Unknown n;
            Fact fact;
            destructBVar(v, out n, out fact);
            if (!map.ContainsKey(n))
                map.Add(n, new HybridSet<Fact>());
            map[n].Add(fact);
        }
        #endregion
        #region SAT functions
        // Tags for the boolean variable name.
        const string _BOOLTAG = "b";
        const string _BOOLTAG_DELIM = ".";

        /// <summary>
        /// Builds the name b&lt;unknown ID&gt;.&lt;fact ID&gt;, so unknown 7 with fact 12 gives
        /// b7.12, and asks the factory for that variable. The first time a variable is seen, it is
        /// recorded in VARS under the lock so that destructBVar can map it back. These names start
        /// with b, never with the fv- prefix that the solution code skips.
        /// </summary>
        public Expr getBoolVar(Unknown n, Fact fact)
        {
            string vName = _BOOLTAG;
            Variable var;
            vName += (n.ID + _BOOLTAG_DELIM + fact.ID);
            var = ExpressionFactory.GetInstance().GetVariable(vName) as Variable;
            lock (this)
                if (!VARS.ContainsKey(var))
                    VARS.Add(var, new Pair<Unknown, Fact>(n, fact));
            return var;
        }

        /// <summary>
        /// Full and incremental Solve each use a single tag for both their generation and solving
        /// phases.
        /// </summary>
        private const string _SolveTimerTag = "SAT-Solve";
        private const string _SolveIncrTag = "Incr-Solve";
        #endregion

        #region sol helpers
        /// <summary>
        /// Predicate Interpretation. (4)
        /// </summary>
        /// <param name="e"></param>
        public Expr PredInterp(Expr e)
        {
            if (e is Variable)
                return getNodePred(e as Variable);
            else if (e is CompoundExpression)
            {
                CompoundExpression ce = e as CompoundExpression;
                return ExpressionFactory.GetInstance().GetCompoundExpr(ce.Operator,
                    ce.Arguments.ConvertAll<Expr>(PredInterp));
            }
            else
                return e;
        }

        /// <summary>
        /// b.Node.Pred = Node.Pred is present. (5)
        /// </summary>
        /// <param name="v"></param>
        private Expr getNodePred(Variable v)
        {
            // Uses the fact's predicate form when IsPred holds and its plain expression form
            // otherwise; the unknown appears as a constant holding its ID.
            ExpressionFactory instance = ExpressionFactory.GetInstance();
            Unknown n;
            Fact fact;
            destructBVar(v, out n, out fact);
            return instance.GetCompoundExpr(OperatorsFactory.GetInstance().EqualsOp,
                                              instance.GetConstant(n.ID), (fact.IsPred ? fact.PredToExpr() : fact.ToExpr()));
        }

        /// <summary>
        /// Reads VARS under the same lock that getBoolVar writes with. The Dictionary indexer
        /// throws KeyNotFoundException for any variable getBoolVar never registered, including
        /// every fv- variable.
        /// </summary>
        private void destructBVar(Variable v, out Unknown n, out Fact fact)
        {
            Pair<Unknown, Fact> p;
            lock (this)
                p = VARS[v];
            n = p.L;
            fact = p.R;
        }
        #endregion
    }
}
