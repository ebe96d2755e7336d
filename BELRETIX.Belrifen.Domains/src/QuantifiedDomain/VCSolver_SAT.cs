/*
 * Turns a VCProgram's constraints over unknown predicate sets into boolean constraints, then maps
 * boolean models back to per-node predicate sets. Each (topology node, predicate) pair becomes one
 * boolean variable, created by getBoolVar and decoded by destructBVar through the VARS registry.
 * genVC queues BoolInterp work items on the thread pool and collects what they send back through
 * the addToVC callback. The parent and the workers take turns through AcquireBaton/ReleaseBaton,
 * and shared state is guarded by lock(this). Solve picks one satisfying assignment, optionally
 * forced toward locally weakest or strongest bits. OptimalSolutions keeps pushing a solution
 * further until no further move is satisfiable, records it, then excludes it and searches again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BELRETIX.Belrifen.ProgramDS;
using System.Diagnostics;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class VCSolver_SAT : VCSolver
    {
        #region Private Variables

        private VCProgram Program;
        /// <summary>
        /// Index of each predicate across all nodes, filled once in the constructor by assignIDs.
        /// getBoolVar puts negative-predicate indices first and shifts positive ones past them.
        /// </summary>
        private Map<IAbstractElement, uint> PosIDs;
        private Map<IAbstractElement, uint> NegIDs;
        /// <summary>
        /// Fixed-point kind of each unknown node. makeMaximal reads this, while boolify reads
        /// Program.UnknownType directly.
        /// </summary>
        private Dictionary<TopologyNode, UnknownType> TYPES;
        /// <summary>
        /// Registry from boolean variable to the node and predicate it encodes. getBoolVar writes
        /// it under lock(this). destructBVar reads it, so decoding any variable that never went
        /// through getBoolVar fails.
        /// </summary>
        private Dictionary<Variable, Pair<TopologyNode, IAbstractElement>> VARS; 

        /// <summary>
        /// Boolean constraints accumulated by addToVC during genVC. It is replaced with a fresh set
        /// at the start of each genVC.
        /// </summary>
        private Set<Expr> _VCs;
        /// <summary>
        /// Groups the generated constraints by the ProgramConstraint they came from. Repeated
        /// reports for the same constraint append to the same list.
        /// </summary>
        private Dictionary<ProgramConstraint, List<Expr>> _OriginVC;
        /// <summary>
        /// Bits fixed true (_PRESENT) or false (_ABSENT) in the last partial check. computeDecided
        /// rebuilds both maps from scratch each time.
        /// </summary>
        private Map<TopologyNode, Set<IAbstractElement>> _PRESENT;
        private Map<TopologyNode, Set<IAbstractElement>> _ABSENT;

        /// <summary>
        /// Number of constraints added since the last partial-check signal. It is only used in
        /// multi-threaded mode.
        /// </summary>
        private uint _AddEpoch;

        #endregion

        /// <summary>
        /// Signalled when the queued BoolInterp work is done. genVC and getBIForSinglePC each
        /// create a new instance before waiting on it.
        /// </summary>
        public ManualResetEvent EndEvent;
        /// <summary>
        /// Wakes the PartialComputer thread to run computeDecided once enough constraints have
        /// arrived.
        /// </summary>
        private ManualResetEvent CheckPartialEvent; 
        /// <summary>
        /// Serialises the parent and the workers, but only when singleThreaded is set. Otherwise
        /// AcquireBaton/ReleaseBaton only take and release the Z3 instance.
        /// </summary>
        private Mutex Baton;
        /// <summary>
        /// Collects the constraints produced for the single ProgramConstraint handled in
        /// getBIForSinglePC.
        /// </summary>
        private Set<Expr> optVC;
        
        private Map<TopologyNode, Set<IAbstractElement>> predicates;
        private IAbstractElement trueElement;
        private IAbstractElement falseElement;
        public Map<TopologyNode, Set<IAbstractElement>> PREDS
        {
            get { return predicates; }
            set { predicates = value; }
        }
        public IAbstractElement TRUE
        {
            get { return trueElement; }
            set { trueElement = value; }
        }
        public IAbstractElement FALSE
        {
            get { return falseElement; }
            set { falseElement = value; }
        }
        private bool debugMode = false;
        public bool DebugMode
        {
            get { return debugMode; }
            set { debugMode = value; }
        }
        /// <summary>
        /// When true, partial checks run on every ReleaseBaton and the Baton mutex is used. When
        /// false, a separate thread runs them every PARENT_EPOCH added constraints.
        /// </summary>
        private bool singleThreaded = false;
        public bool SingleThreaded
        {
            set { singleThreaded = value; }
        }
        private bool doEnumerateSolutions = false;
        public bool DoEnumerateSolutions
        {
            set { doEnumerateSolutions = value; }
        }

        /// <summary>
        /// Makes EnumerateSolutions add makeMaximal's local-optimality constraints before solving.
        /// </summary>
        private bool generateLatticeEndpoints = false;
        public bool DoGenerateLatticeEndpoints
        {
            set { generateLatticeEndpoints = value; }
        }

        /// <summary>
        /// Returns the map object that the latest computeDecided produced. It is null until genVC
        /// has run, and a later partial check swaps in a new map rather than changing this one.
        /// </summary>
        public Map<TopologyNode, Set<IAbstractElement>> PRESENT
        {
            get { return _PRESENT; }
        }
        public Map<TopologyNode, Set<IAbstractElement>> ABSENT
        {
            get { return _ABSENT; }
        }


        #region Constructor

        /// <summary>
        /// Builds the predicate tables that all boolean variables depend on. Constraint generation
        /// itself waits until Solve or OptimalSolutions is called.
        /// </summary>
        public VCSolver_SAT(VCProgram vcProg)
        {
            this.Program = vcProg;

            this.TRUE = AbstractElementUtils.GetTrue().ToAbstractElement(false);
            this.FALSE = AbstractElementUtils.GetFalse().ToAbstractElement(false);

            // PREDS holds, per node, the union of negative and positive base predicates. This is
            // the candidate set the boolean variables range over.
            this.PREDS = (Program.NegBasePredicates | Program.PosBasePredicates);
            // PosIDs and NegIDs are numbered independently, each from 0. getBoolVar offsets
            // positive ids by NegIDs.Count so the two ranges don't collide.
            this.PosIDs = assignIDs(Program.PosBasePredicates);
            this.NegIDs = assignIDs(Program.NegBasePredicates);
            this.VARS = new Dictionary<Variable, Pair<TopologyNode, IAbstractElement>>();
            this.TYPES = vcProg.UnknownType;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Generates the full boolean constraint set, then returns one satisfying solution, or null
        /// if there is none. The printed time covers only constraint generation, because the
        /// stopwatch stops before EnumerateSolutions runs.
        /// </summary>
        public CandidateSolution Solve()
        {
            string timeRecord = "SAT-Solve";
            GlobalStopwatch.Start(timeRecord);

            Set<Expr> vcs = genVC(); 

            GlobalStopwatch.Stop(timeRecord);
            Console.WriteLine("Constraint Solving. Time = {0}", GlobalStopwatch.Elapsed(timeRecord).ToString());
            
            return EnumerateSolutions(vcs);
            
        }

        public Set<CandidateSolution> OptimallyWeakest()
        {
            return OptimalSolutions(FixedPointType.GFP);
        }
        public Set<CandidateSolution> OptimallyStrongest()
        {
            return OptimalSolutions(FixedPointType.LFP);
        }
        public Set<CandidateSolution> OptimalSpecification()
        {
            return OptimalSolutions(FixedPointType.BOTH);
        }
        #endregion

        #region Private Methods

        #region Boolean Variable Translation

        private void printOutVarMapping()
        {
            Console.WriteLine("** Boolean variable mappings:");
            foreach (Variable v in VARS.Keys)
                Console.WriteLine(v + " = " + VARS[v].L + " -> " + VARS[v].R);
        }

        /// <summary>
        /// Turns a boolean model into a CandidateSolution holding, for each node, the predicates
        /// whose variable is true. Nodes with no true bit get no entry, and a null model gives an
        /// empty solution.
        /// </summary>
        private CandidateSolution reconstructSolution(Dictionary<Variable,bool> sat)
        {
            CandidateSolution sol = new CandidateSolution(0);
            if(sat != null)
            {
                TopologyNode node;
                IAbstractElement pred;
                foreach (Variable v in sat.Keys)
                {
                    if (v.Name.StartsWith("fv-")) //ignore the defns of false disjuncts.
                        continue;
                    // Decoding happens before the truth test, so every non-"fv-" variable in the
                    // model must be registered in VARS, even one assigned false.
                    destructBVar(v, out node, out pred);
                    if (!sat[v])
                        continue;
                    if (!sol.Map.ContainsKey(node))
                        sol.addMap(node, new HybridSet<IAbstractElement>());
                    sol.Map[node].Add(pred);
                }
            }
            return sol;
        }
        #endregion

        #region Boolean Solution Enumeration

        /// <summary>
        /// Solves the constraints, and in enumeration mode keeps showing solutions until the set
        /// becomes unsatisfiable. It returns the last solution found.
        /// </summary>
        private CandidateSolution EnumerateSolutions(Set<Expr> programVCs)
        {
            int sol_id = 0;
            // Stays null when the very first check is unsatisfiable.
            CandidateSolution ret = null;

            Dictionary<Variable, bool> sat;
            Set<Expr> toCheck;
            BooleanProver bp = BooleanProver.GetInstance();

            // The maximality constraints are added to a copy. When makeMaximal has nothing to add,
            // it returns programVCs itself, and the enumeration's blocking clauses then go into
            // the caller's set.
            toCheck = (generateLatticeEndpoints) ? makeMaximal(programVCs) : new HybridSet<Expr>(programVCs);

            //some cosmetics
            string bar = new string('=', 69);
            Console.WriteLine(bar + "\nENUMERATING SOLS\n" + bar);
            while (bp.CheckAndGenerateSAT(toCheck, out sat))
            {
                ret = reconstructSolution(sat);

                // Without enumeration only the first model is used.
                if (!doEnumerateSolutions) break;

                Console.WriteLine("{0}\nSolution {1}:\n", bar, sol_id++);
                AbstractElementUtils.printNodePredicates(false, false, ret.Map, Program.ExpectedSolutions);
                Console.WriteLine("Continue?");
                Console.ReadKey(true);
                // A blocking clause rules out this exact assignment, so the next check must return
                // a different model or fail.
                toCheck.Add(negatedSol(sat, null));
            }
            return ret; //return the last solution
        }

        #endregion

        #region Enumerate Optimal Solutions

        /// <summary>
        /// Finds a series of optimal solutions for the given fixed-point kind. Each outer round
        /// starts from any model of the main set and repeatedly demands a strictly better one until
        /// that becomes unsatisfiable. The last solution reached is recorded, and its non-strict
        /// exclusion is added to the main set so later rounds must find different solutions. This
        /// needs at least one template of the requested kind, because boolify otherwise throws.
        /// </summary>
        private Set<CandidateSolution> OptimalSolutions(FixedPointType fpt)
        {
            Set<CandidateSolution> ret = new HybridSet<CandidateSolution>();
            CandidateSolution sol;
            Dictionary<Variable, bool> sat;
            BooleanProver bp = BooleanProver.GetInstance();
            Set<Expr> weakestvc = genVC(), check;

            while (bp.CheckAndGenerateSAT(weakestvc, out sat))
            {
                // The strict constraints go into a clone, so they only steer this round and never
                // constrain later rounds.
                check = weakestvc.Clone() as Set<Expr>;
                // The loop exits when no model is strictly better than the last sol, so sol then
                // holds the optimum reached in this round.
                do
                {
                    sol = reconstructSolution(sat);

                    //relax the old solution and check
                    check.Add(boolify(sol, fpt, true));

                } while (bp.CheckAndGenerateSAT(check, out sat));
                
                //tighten the old sol
                weakestvc.Add(boolify(sol, fpt, false));

                //include the sol now
                ret.Add(sol);

                AbstractElementUtils.printNodePredicates(false, false, sol.Map, Program.ExpectedSolutions); 
            }

            return ret;
        }

        /// <summary>
        /// Builds the negation of the conjunction of literals that reproduce the model, skipping
        /// "fv-" variables. Example: {b1=true, b2=false} gives ¬(b1 ∧ ¬b2).
        /// </summary>
        private Expr negatedSol(Dictionary<Variable, bool> sat, List<TopologyNode> nodes)
        {
            ExpressionFactory exprFact = ExpressionFactory.GetInstance();
            OperatorsFactory opFact = OperatorsFactory.GetInstance();

            List<Expr> args = new List<Expr>();
            TopologyNode node;
            IAbstractElement pred;
            foreach (Variable v in sat.Keys)
            {
                if (v.Name.StartsWith("fv-")) continue;

                destructBVar(v, out node, out pred);
                // A non-null node list restricts the blocking clause to those nodes' bits, which
                // blocks every model that agrees on just those nodes.
                if (nodes != null && !nodes.Contains(node))
                    continue;
                args.Add(sat[v] ? v : exprFact.GetCompoundExpr(opFact.NegOp, v));
            }
            return exprFact.GetCompoundExpr(opFact.NegOp, exprFact.GetCompoundExpr(opFact.AndOp, args));
        }

        /// <summary>
        /// Encodes, as one boolean expression, a move away from sol in the order chosen by fpt.
        /// strictlyAway adds the conjuncts that require the move to go in that direction; without
        /// it only "differs in that direction" remains.
        /// </summary>
        private Expr boolify(CandidateSolution sol, FixedPointType fpt, bool strictlyAway)
        {
            ExpressionFactory exprFact = ExpressionFactory.GetInstance();
            OperatorsFactory opFact = OperatorsFactory.GetInstance();

            List<TopologyNode> weakestNodes = new List<TopologyNode>(), strongestNodes = new List<TopologyNode>();
            // Nodes of any other unknown type belong to neither list, and their templates are
            // ignored.
            foreach (TopologyNode k in Program.UnknownType.Keys)
            {
                if (Program.UnknownType[k] == UnknownType.Weakest)
                    weakestNodes.Add(k);
                else if (Program.UnknownType[k] == UnknownType.Strongest)
                    strongestNodes.Add(k);
            }
            List<LIAHeapDom> weakestTemplates = new List<LIAHeapDom>(), strongestTemplates = new List<LIAHeapDom>();
            // isType throws if a template mixes weakest and strongest unknowns, so each template
            // falls in at most one list.
            foreach (CompositeDomain t in Program.InvariantTemplates.Values)
            {
                if (isType(t, weakestNodes))
                    weakestTemplates.Add(t as LIAHeapDom);
                else if (isType(t, strongestNodes))
                    strongestTemplates.Add(t as LIAHeapDom);
            }

            Set<Expr> bvars = new HybridSet<Expr>();
            switch (fpt)
            {
                case FixedPointType.GFP:
                    return weaken(weakestTemplates, sol, strictlyAway);
                case FixedPointType.LFP:
                    return strengthen(strongestTemplates, sol, strictlyAway);
                case FixedPointType.BOTH:
                    // With BOTH, moving away in either direction is enough.
                    return exprFact.GetCompoundExpr(opFact.OrOp,
                                                    weaken(weakestTemplates, sol, strictlyAway),
                                                    strengthen(strongestTemplates, sol, strictlyAway));
                default:
                    throw new Exception("Should not get here");
            }
            

        }
        
        #region Strengthen and Weaken AWAY a solution

        /// <summary>
        /// Encodes a strict or non-strict move away from sol for strongest-type templates. Each
        /// template is instantiated with sol, and BoolInterp generates constraints for a
        /// ProgramConstraint linking template and instance. The result is a conjunction over all
        /// templates. This is weaken's construction with the sides of each ProgramConstraint
        /// swapped.
        /// </summary>
        private Expr strengthen(List<LIAHeapDom> strongTemplates, CandidateSolution sol, bool strictlyAway)
        {
            ExpressionFactory exprFact = ExpressionFactory.GetInstance();
            OperatorsFactory opFact = OperatorsFactory.GetInstance();

            List<Expr> inits = new List<Expr>();
            List<LIAHeapDom> strongInsts = instantiate(strongTemplates, sol);
            Expr endSt, endIm;
            ProgramConstraint pc;
            for (int i = 0; i < strongInsts.Count; ++i)
            {
                if(strictlyAway)
                {
                    // Only in strict mode: the constraints for instance as left side and template
                    // as right side, conjoined and kept positive.
                    pc = new ProgramConstraint(strongTemplates[i], strongInsts[i], FrontEndParams.ConstructedCnstr, FrontEndParams.ConstructedCnstr);
                    endSt = getExpr(opFact.AndOp, getBIForSinglePC(pc));
                    inits.Add(endSt);
                }
                // Always added: the constraints for template as left side and instance as right
                // side, conjoined and then negated.
                pc = new ProgramConstraint(strongInsts[i], strongTemplates[i], FrontEndParams.ConstructedCnstr, FrontEndParams.ConstructedCnstr);
                endIm = exprFact.GetCompoundExpr(opFact.NegOp, getExpr(opFact.AndOp, getBIForSinglePC(pc)));
                inits.Add(endIm);
            }
            // An empty template list leaves inits empty, and getExpr throws.
            return getExpr(opFact.AndOp, inits);
        }
        /// <summary>
        /// Same construction as strengthen but with the ProgramConstraint sides swapped: the kept
        /// part has the template on the left, and the negated part has it on the right.
        /// </summary>
        private Expr weaken(List<LIAHeapDom> weakTemplates, CandidateSolution sol, bool strictlyAway)
        {
            ExpressionFactory exprFact = ExpressionFactory.GetInstance();
            OperatorsFactory opFact = OperatorsFactory.GetInstance();

            List<Expr> inits = new List<Expr>();
            List<LIAHeapDom> weakInsts = instantiate(weakTemplates, sol);
            Expr endSt, endIm;
            ProgramConstraint pc;
            for (int i = 0; i < weakInsts.Count; ++i)
            {
                if(strictlyAway)
                {
                    pc = new ProgramConstraint(weakInsts[i], weakTemplates[i], FrontEndParams.ConstructedCnstr, FrontEndParams.ConstructedCnstr);
                    endSt = getExpr(opFact.AndOp, getBIForSinglePC(pc));
                    inits.Add(endSt);
                }
                pc = new ProgramConstraint(weakTemplates[i], weakInsts[i], FrontEndParams.ConstructedCnstr, FrontEndParams.ConstructedCnstr);
                endIm = exprFact.GetCompoundExpr(opFact.NegOp, getExpr(opFact.AndOp, getBIForSinglePC(pc)));
                inits.Add(endIm);
            }
            return getExpr(opFact.AndOp, inits);
        }
        #endregion

        #region Translation from forward analysis to B.I. checking

        /// <summary>
        /// Callback for getBIForSinglePC. It gathers each reported batch into optVC and records
        /// where the batch came from.
        /// </summary>
        public void getSingleVC(Set<Expr> vc, ProgramConstraint pc)
        {
            optVC.AddAll(vc);
            tagVC(pc, vc);
        }

        /// <summary>
        /// Appends the constraints to pc's origin list, creating the list the first time. A null pc
        /// records nothing.
        /// </summary>
        private void tagVC(ProgramConstraint pc, Set<Expr> vc)
        {
            if (pc == null) return;
            lock (vc)
            {
                if (!_OriginVC.ContainsKey(pc))
                {
                    _OriginVC.Add(pc, new List<Expr>());
                }
                _OriginVC[pc].AddRange(vc);
            }
        }
        /// <summary>
        /// Runs BoolInterp on one ProgramConstraint and waits for its boolean constraints.
        /// TotalCnstr is 1 and SimilarPC is empty, so only this one constraint is translated and no
        /// symmetric copies come back.
        /// </summary>
        private List<Expr> getBIForSinglePC(ProgramConstraint c)
        {
            // A fresh collector per call, because getSingleVC always writes into the current
            // optVC.
            optVC = new HybridSet<Expr>();
            CallBacks_SAT cb = new CallBacks_SAT(getSingleVC, AcquireBaton, ReleaseBaton);
            BoolInterp BI = new BoolInterp(this, cb);
            BI.TotalCnstr = 1;
            BI.SimilarPC = new Map<ProgramConstraint, List<Map<Expr, Expr>>>();
            ThreadPool.QueueUserWorkItem(BI.GetVC, c);

            EndEvent = new ManualResetEvent(false);
            // The calling thread holds the baton from genVC's final AcquireBaton. It must give it
            // up, along with the Z3 instance, so the worker can run, and it takes it back before
            // returning.
            ReleaseBaton();
            EndEvent.WaitOne(Timeout.Infinite, true);
            AcquireBaton();

            return optVC.ToList();
        }
        /// <summary>
        /// Joins a list with op, but a single element comes back unwrapped. Example: [e] gives e,
        /// while [a,b] gives op(a,b). An empty list throws.
        /// </summary>
        private Expr getExpr(Operator op, List<Expr> bvars)
        {
            ExpressionFactory exprFact = ExpressionFactory.GetInstance();

            if (bvars.Count == 0) throw new Exception("Empty set is meaningless here");
            if (bvars.Count == 1) return bvars[0];
            return exprFact.GetCompoundExpr(op, bvars);
        }
        /// <summary>
        /// Returns whether the template's first unknown lies in nodes. Every other unknown must
        /// agree, or it throws.
        /// </summary>
        private bool isType(CompositeDomain t, List<TopologyNode> nodes)
        {
            bool containsFirst = nodes.Contains(new TopologyNode(t.Unknowns[0]));
            for (int i = 1; i < t.Unknowns.Count; ++i ) if (nodes.Contains(new TopologyNode(t.Unknowns[i])) ^ containsFirst)
                throw new Exception("Unknown types differ inside a single template");

            return containsFirst;
        }
        /// <summary>
        /// Keeps template order, so index i of the result is the instance of templates[i].
        /// strengthen and weaken rely on this pairing.
        /// </summary>
        private List<LIAHeapDom> instantiate(List<LIAHeapDom> templates, CandidateSolution sol)
        {
            return templates.ConvertAll<LIAHeapDom>(t => new InstantiateUnknowns(t).InstantiateUsing(sol.Map));
        }
        #endregion
        #endregion

        /// <summary>
        /// Callback through which genVC's BoolInterp workers report constraints. The whole body
        /// runs under lock(this), so additions never interleave with computeDecided's snapshot.
        /// </summary>
        public void addToVC(Set<Expr> constraints, ProgramConstraint pc)
        {
            lock (this)
            {
                // Debug-only consistency check. It throws if the set was already unsatisfiable and
                // breaks into the debugger if this batch makes it so.
                if (DebugMode)
                {
                    BooleanProver bp = BooleanProver.GetInstance();
                    HybridSet<Expr> check = new HybridSet<Expr>(_VCs);
                    if (!bp.CheckSAT(check))
                    {
                        throw new Exception("Adding to an already unsat set");
                    }
                    check.AddAll(constraints);
                    if (!bp.CheckSAT(check))
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                    Console.WriteLine("EXTRA redundant checks in DEBUG mode.");
                }
                _VCs.AddAll(constraints);
                tagVC(pc, constraints);

                if (!singleThreaded)
                {

                    // Example: with a threshold of 50, batches of 30 and 25 reach 55. That signals
                    // a partial check and resets the counter to 0, so the extra 5 are not carried
                    // over.
                    _AddEpoch += (uint)constraints.Count;
                    if (_AddEpoch >= MultiThreadedParams.PARENT_EPOCH)
                    {
                        _AddEpoch = 0;
                        CheckPartialEvent.Set();
                    }
                }
            }
        }

        #endregion

        #region Generate Verification Condition
        /// <summary>
        /// Rebuilds all per-run state, translates every program and equivalence-class constraint on
        /// the thread pool, and blocks until the workers finish. It returns the accumulated
        /// constraints and leaves the calling thread holding the baton.
        /// </summary>
        private Set<Expr> genVC()
        {
            lock (this)
            {
                // Reset under the lock, because workers from a previous run could still touch
                // these fields through the callbacks.
                _VCs = new HybridSet<Expr>();
                _ABSENT = new Map<TopologyNode, Set<IAbstractElement>>();
                _PRESENT = new Map<TopologyNode, Set<IAbstractElement>>();
                _OriginVC = new Dictionary<ProgramConstraint, List<Expr>>();

                _AddEpoch = 0;
            }

            EndEvent = new ManualResetEvent(false);
            CheckPartialEvent = new ManualResetEvent(false);
            // New events and a new mutex per run, so signals left from a previous run can't end
            // this one early.
            Baton = new Mutex();

            CallBacks_SAT cb = new CallBacks_SAT(addToVC, AcquireBaton, ReleaseBaton);

            // The parent holds the baton while queuing work. This keeps workers from starting Z3
            // work before setup, including TotalCnstr and SimilarPC, is complete.
            AcquireBaton();
            BoolInterp BI = new BoolInterp(this, cb);

            ThreadPool.SetMaxThreads(MultiThreadedParams.NUM_WORKERS, MultiThreadedParams.NUM_WORKERS); //necessary because there is deadlock otherwise
            setupEqClasses(BI);
                        

            // Releasing lets the workers proceed. The baton is taken back after EndEvent so the
            // caller keeps exclusive use of Z3.
            ReleaseBaton();
            waitForWorkers();
            AcquireBaton();

            Console.WriteLine("#*#*#*#* Parent terminated. Children sent back {0} constraints with average #vars={1}.", _VCs.Count, countAvgSize(_VCs));
            return _VCs;
        }
        /// <summary>
        /// Queues the equivalence-class constraints, then the program constraints that are unique
        /// up to the symmetries those classes report. Symmetries must be collected first because
        /// getUniqueConstraints depends on them.
        /// </summary>
        private void setupEqClasses(BoolInterp BI)
        {
            List<Bijection<TopologyNode, TopologyNode>> nodeSymm;
            Map<ProgramConstraint, List<Map<Expr, Expr>>> trMap;

            EquivalenceClass eqClass = new EquivalenceClass(Program);
            queueEqClassCnstr(eqClass, BI, out nodeSymm);
            // Duplicates are not queued. trMap tells BoolInterp how to rename the representative's
            // variables to cover each dropped copy.
            List<ProgramConstraint> uniqueCnstr = getUniqueConstraints(Program.Constraints, nodeSymm, out trMap);

            // TotalCnstr counts every queued work item: one per unique program constraint plus one
            // per equivalence-class constraint.
            BI.TotalCnstr = uniqueCnstr.Count + eqClass.Count;
            BI.SimilarPC = trMap;

            queueProgramConstraints(uniqueCnstr, BI);
        }
        /// <summary>
        /// Queues one work item per equivalence-class constraint. The symmetries of any
        /// symmetry-breaking constraints are gathered into nSym.
        /// </summary>
        private void queueEqClassCnstr(EquivalenceClass eqClass, BoolInterp BI, out List<Bijection<TopologyNode, TopologyNode>> nSym)
        {
            nSym = new List<Bijection<TopologyNode, TopologyNode>>();

            foreach (EquivalenceClass.EqClassCnstr c in eqClass.Constraints)
            {
                Console.WriteLine("Queueing {0} to threadpool", c.Type);
                ThreadPool.QueueUserWorkItem(BI.GetEqClassVC, c);

                if (c is EquivalenceClass.SymBreak)
                    nSym.AddRange((c as EquivalenceClass.SymBreak).GetSymmetries());
            }
        }
        /// <summary>
        /// Queues one BoolInterp.GetVC work item per unique program constraint.
        /// </summary>
        private void queueProgramConstraints(List<ProgramConstraint> uniqueCnstr, BoolInterp BI)
        {
            foreach (ProgramConstraint c in uniqueCnstr)
            {
                Console.WriteLine("Queueing {0}->{1} to threadpool", c.LhsID, c.RhsID);
                ThreadPool.QueueUserWorkItem(BI.GetVC, c);
            }
        }
        /// <summary>
        /// Average number of variables per constraint, used only for the log line. An empty set
        /// divides 0 by 0 and gives float NaN.
        /// </summary>
        private float countAvgSize(Set<Expr> set)
        {
            float avg = 0;
            foreach (Expr i in set) avg += ExprGetter.GetVariables(i).Count;
            avg /= set.Count;
            return avg;
        }
        /// <summary>
        /// In multithreaded mode, a separate thread runs computeDecided each time CheckPartialEvent
        /// is set. It is interrupted and joined once the workers signal the end.
        /// </summary>
        private void waitForWorkers()
        {
            
            Thread decidingWorker = null;
            if (!singleThreaded)
            {
                PartialComputer pc = new PartialComputer(CheckPartialEvent, computeDecided);
                // The interrupt sent after EndEvent ends Spin, and catching
                // ThreadInterruptedException lets that thread exit quietly.
                decidingWorker = new Thread(() => { try { pc.Spin(); } catch (ThreadInterruptedException) { } });
                decidingWorker.Start();
            }


            EndEvent.WaitOne(Timeout.Infinite, true);

            if (!singleThreaded && decidingWorker != null)
            {
                decidingWorker.Interrupt();
                decidingWorker.Join();
                Console.WriteLine("Parent killed partial computer");
            }
        }

        #endregion


        #region Thread Sync

        /// <summary>
        /// Takes the Baton mutex only in single-threaded mode, then always takes the Z3 instance.
        /// Callers must pair it with ReleaseBaton on the same thread, since a Mutex belongs to the
        /// thread that acquired it.
        /// </summary>
        public void AcquireBaton()
        {
            if(singleThreaded)
                Baton.WaitOne();
            Z3TheoremProver.GetInstance();
        }
        /// <summary>
        /// In single-threaded mode each hand-off first refreshes the decided bits. So partial
        /// checks happen at every baton release instead of on a separate thread.
        /// </summary>
        public void ReleaseBaton()
        {
            if (singleThreaded)
            {
                computeDecided();
            }
            Z3TheoremProver.ReleaseInstance();
            if(singleThreaded)
                Baton.ReleaseMutex();
        }
        #endregion

        #region Partial Computations
        /// <summary>
        /// Numbers the union of all nodes' predicate sets consecutively from 0, in set iteration
        /// order. A predicate shared by several nodes gets one id. An empty map gives an empty
        /// result.
        /// </summary>
        private Map<IAbstractElement, uint> assignIDs(Map<TopologyNode, Set<IAbstractElement>> preds)
        {
            Map<IAbstractElement, uint> ids = new Map<IAbstractElement, uint>();

            if (preds.Count == 0) return ids;
            Set<IAbstractElement> allpreds = null;
            foreach (Set<IAbstractElement> eps in preds.Values)
                if (allpreds == null)
                    allpreds = eps;
                else 
                    allpreds |= eps;

            uint i = 0;
            foreach (IAbstractElement eps in allpreds)
                ids[eps] = i++;
            return ids;
        }

        /// <summary>
        /// Asks the prover which bits are already forced by the constraints gathered so far, and
        /// stores them in _PRESENT/_ABSENT. An unsatisfiable set is dumped to files and the
        /// exception rethrown.
        /// </summary>
        public void computeDecided()
        {
            List<Variable> allBVars;
            Dictionary<Variable, bool> sat;
            lock (this)
            {
                Console.Write("Num VCs: " + _VCs.Count);
                Console.Write(DebugMode ? "\n" : "\r");
                // The prover works on a copy, so later additions don't affect this check.
                Set<Expr> snapshot = new HybridSet<Expr>(_VCs);
                allBVars = VARS.Keys.ToList<Variable>();
                try
                {
                    sat = BooleanProver.GetInstance().CheckPartial(snapshot);
                }
                catch(UnsatisfiableException e)
                {
                    debugUnsatToFile(snapshot);
                    throw e;
                }
                // New maps rather than clearing, so readers of PRESENT/ABSENT keep a consistent
                // earlier snapshot.
                _PRESENT = new Map<TopologyNode, Set<IAbstractElement>>();
                _ABSENT = new Map<TopologyNode, Set<IAbstractElement>>();
                foreach (Variable v in allBVars)
                {
                    if(sat.ContainsKey(v))
                        tag(sat[v] ? _PRESENT : _ABSENT , v);
                }
                
                // Above 32767 constraints it also asks for at most 10 full models and only reports
                // when fewer exist. The models themselves are not kept.
                if (snapshot.Count > 32767)
                {
                    List<Dictionary<Variable, bool>> sol;
                    int thresh = 10;
                    int cnt = BooleanProver.GetInstance().GetAtmostKSols(snapshot, thresh, out sol);
                    if (cnt < thresh) Console.WriteLine("# Sols less than threshold.");
                }
            }

            // Debug printing runs outside the lock and uses the sat and allBVars captured inside
            // it.
            if(debugMode)
                if(sat.Keys.Count != 0)
                {
                    Console.WriteLine("*********** Partial Sols vs All: " + sat.Keys.Count + " vs. " + allBVars.Count);
                    if(sat.Keys.Count == allBVars.Count)
                        Console.WriteLine("*********** ALL HAVE BEEN DECIDED ***********");

                    Console.WriteLine("*********** Partial solution:");
                    foreach(Variable v in sat.Keys)
                    {
                        TopologyNode node;
                        IAbstractElement pred;
                        destructBVar(v, out node, out pred);
                        Console.WriteLine("\t" + node + (sat[v] ? ":+: " : ":-: " ) + pred);
                        allBVars.Remove(v);
                    }
                    Console.WriteLine("*********** Undecided:");
                    foreach(Variable v in allBVars)
                    {
                        TopologyNode node;
                        IAbstractElement pred;
                        destructBVar(v, out node, out pred);
                        Console.WriteLine("\t" + node + ": " + pred);
                    }
                }
        }
        /// <summary>
        /// Writes two files for diagnosing unsatisfiability. The first holds every constraint in
        /// readable form, and the second holds only those falsified by the expected solution. Any
        /// constraint using a variable outside the expected assignment, or not reducing to a
        /// boolean constant, throws.
        /// </summary>
        private void debugUnsatToFile(Set<Expr> vcs)
        {
            //write the entire set of VCs and save
            string output = "";
            foreach(Expr e in vcs)
                output += PredInterp(e) + "\n";
            writeToFile("Unsatisfiable.txt", output);

            //now output the expected assignments and those VCs that evaluate to false
            Map<Variable, bool> expectedVars = getExpectedSATSoln();
            Set<Variable> bvars = new HybridSet<Variable>();
            bvars.AddAll(expectedVars.Keys);
            Map<Expr, bool> falseSet = new Map<Expr, bool>();
            foreach(Expr e in vcs)
            {
                // A constraint mentioning a bit outside the expected nodes cannot be evaluated, so
                // it aborts the dump.
                Set<Variable> diff = ExprGetter.GetVariableSet(e) - bvars;
                if (diff.Count != 0) throw new Exception("Contains invalid");

                Expr evald = ExprGetter.SubstituteVar(e, expectedVars);
                if (!(evald is ConstantExpr<bool>)) throw new Exception("Not fully evaluated.");
                falseSet.Add(e, (evald as ConstantExpr<bool>).Value);
            }
            Set<Expr> negativeSet = new HybridSet<Expr>();
            foreach (Expr e in falseSet.Keys) if (!falseSet[e]) negativeSet.Add(e);

            output = "";
            foreach (Expr e in negativeSet)
                output += PredInterp(e) + "\n";
            writeToFile("Unsatisfiable.falseSet.txt", output);
        }
        /// <summary>
        /// Builds the boolean assignment matching Program.ExpectedSolutions, covering every
        /// predicate of each expected node.
        /// </summary>
        private Map<Variable, bool> getExpectedSATSoln()
        {
            Map<Variable, bool> ret = new Map<Variable, bool>();
            Map<TopologyNode, Set<IAbstractElement>> expected = Program.ExpectedSolutions    ;

            foreach (TopologyNode n in Program.ExpectedSolutions.Keys)
            {
                // An expected set made of a single element with a false atom sets every bit of
                // that node true. Example: {false} over predicates {p,q} gives p=true, q=true,
                // while {p} gives p=true, q=false.
                bool falseAbsent = expected[n].Count == 1 && AbstractElementUtils.hasFalseAtom(expected[n].ToList()[0]);
                foreach (IAbstractElement pred in PREDS[n])
                    ret.Add(getBoolVar(n, pred) as Variable, falseAbsent || expected[n].Contains(pred));
                 
            }
            return ret;
        }
        /// <summary>
        /// Replaces any existing file. WriteLine adds one CRLF after the content.
        /// </summary>
        private void writeToFile(string filename, string content)
        {
            if (File.Exists(filename)) File.Delete(filename);
            StreamWriter sw = new StreamWriter(filename);
            sw.NewLine = "\r\n";
            sw.WriteLine(content);
            sw.Close();
        }

        #region Weakest/Strongest Solution
        /// <summary>
        /// Adds, for every bit of weakest and strongest nodes, constraints that no single flip of
        /// that bit alone still satisfies T. So every model of the result is locally extreme.
        /// Without typed nodes T itself is returned, not a copy.
        /// </summary>
        private Set<Expr> makeMaximal(Set<Expr> T)
        {
            Set<Expr> ret = new HybridSet<Expr>(T);

            List<TopologyNode> strongTopo = new List<TopologyNode>(), weakTopo = new List<TopologyNode>();
            foreach (TopologyNode n in TYPES.Keys) if (TYPES[n] == UnknownType.Strongest) strongTopo.Add(n); else if (TYPES[n] == UnknownType.Weakest) weakTopo.Add(n);

            if (weakTopo.Count == 0 && strongTopo.Count == 0) return T;
            
            Map<TopologyNode, EqList<Variable>> weakComponents = getNodeVars(weakTopo);
            Map<TopologyNode, EqList<Variable>> strongComponents = getNodeVars(strongTopo);

            int i;
            // Weakest nodes must not be able to drop a true bit, and strongest nodes must not be
            // able to gain one.
            foreach (TopologyNode n in weakComponents.Keys)
                for (i = 0; i < weakComponents[n].Count; ++i) 
                    ret.AddAll(getSmallChange(weakComponents[n][i], weakComponents[n], T, true));

            foreach (TopologyNode n in strongComponents.Keys)
                for (i = 0; i < strongComponents[n].Count; ++i)
                    ret.AddAll(getSmallChange(strongComponents[n][i], strongComponents[n], T, false));
            return ret;
        }
        /// <summary>
        /// Builds two constraints for bit ith. A fresh variable v is fixed to false (weaken) or
        /// true (otherwise). Then, if ith has the value a flip would change, T with ith replaced by
        /// v must be false. Example, weaken: if ith=true, the model must violate T once ith alone
        /// is set false.
        /// </summary>
        private ICollection<Expr> getSmallChange(Variable ith, EqList<Variable> bvars, Set<Expr> T, bool weaken)
        {
            ExpressionFactory exprFact = ExpressionFactory.GetInstance();
            OperatorsFactory opFact = OperatorsFactory.GetInstance();

            Operator imp = opFact.ImpliesOp, neg = opFact.NegOp, and = opFact.AndOp;
            Expr left;
            List<Expr> ret = new List<Expr>();
            Variable v = exprFact.GetFreshVariable() as Variable;
            ret.Add(weaken ? exprFact.GetCompoundExpr(neg, v) : v);
            left = weaken ? ith : exprFact.GetCompoundExpr(neg, ith);

            Expr T_ = exprFact.GetCompoundExpr(and, T.ToList());
            // Substitution uses the whole conjunction of T, so the check covers every constraint
            // at once with all other bits unchanged.
            Expr T_v = ExprGetter.SubstituteExpr(T_, ith, v);
            ret.Add(exprFact.GetCompoundExpr(imp, left, exprFact.GetCompoundExpr(neg, T_v)));
            
            return ret;
        }
        /// <summary>
        /// Lists each node's boolean variables in PREDS order. Nodes with no predicates are left
        /// out.
        /// </summary>
        private Map<TopologyNode, EqList<Variable>> getNodeVars(List<TopologyNode> nodes)
        {
            Map<TopologyNode, EqList<Variable>> ret = new Map<TopologyNode, EqList<Variable>>();
            ExpressionFactory exprFact = ExpressionFactory.GetInstance();
            EqList<Variable> vars;
            foreach (TopologyNode t in nodes)
            {
                if (PREDS[t].Count == 0) continue;

                vars = new EqList<Variable>();
                foreach (IAbstractElement p in PREDS[t]) vars.Add(getBoolVar(t, p) as Variable);
                ret.Add(t, vars);
            }
            return ret;
        }
        #endregion
        /// <summary>
        /// Adds v's predicate under v's node in map, creating the node's set if needed.
        /// </summary>
        private void tag(Map<TopologyNode, Set<IAbstractElement>> map, Variable v)
        {
            TopologyNode n;
            IAbstractElement pred;
            destructBVar(v, out n, out pred);
            if(!map.ContainsKey(n))
                map.Add(n, new HybridSet<IAbstractElement>());
            map[n].Add(pred);
        }
        #endregion

        /// <summary>
        /// Returns the variable for predicate pred at unknown node n, named "b" + location,
        /// disjunct and conjunct ids, then the predicate index. Example: with three negative ids,
        /// positive id 1 gives suffix 4. The first call for a variable records its node and
        /// predicate in VARS.
        /// </summary>
        public Expr getBoolVar(TopologyNode n, IAbstractElement pred)
        {
            if (n.IsKnown) throw new Exception("No unknown bits in knowns");
            string sep = ".";

            string id ="b";
                id += n.PrgLoc + sep + n.DisjID + sep + n.CnjID + sep;
                // The negative table is checked first, so a predicate in both tables uses its
                // negative id.
                if (NegIDs.ContainsKey(pred))
                    id += NegIDs[pred];

                else if (PosIDs.ContainsKey(pred))
                    id += NegIDs.Count + PosIDs[pred];
                else
                    throw new Exception("predicate not found");

            Variable V = ExpressionFactory.GetInstance().GetVariable(id) as Variable;


            lock (this)
            {
                if (!VARS.ContainsKey(V))
                    VARS.Add(V, new Pair<TopologyNode, IAbstractElement>(n, pred));
            }
            
            return V;
        }

        /// <summary>
        /// Rewrites an expression for printing. Each boolean variable becomes "location = predicate
        /// atom", and compound expressions are rebuilt with the same operator.
        /// </summary>
        public Expr PredInterp(Expr e)
        {
            if (e is Variable)
            {
                return getNodePred(e as Variable);
            }
            else if (e is CompoundExpression)
            {
                CompoundExpression cmp = e as CompoundExpression;
                return ExpressionFactory.GetInstance().GetCompoundExpr(cmp.Operator, cmp.Arguments.ConvertAll(PredInterp));
            }
            return e;
        }

        /// <summary>
        /// Requires pred to reduce to a single atom.
        /// </summary>
        private Expr getNodePred(Variable v)
        {
            ExpressionFactory exprFact = ExpressionFactory.GetInstance();
            OperatorsFactory opFact = OperatorsFactory.GetInstance();
            TopologyNode node;
            IAbstractElement pred;
            destructBVar(v, out node, out pred);
            return exprFact.GetCompoundExpr(opFact.EqualsOp, 
                exprFact.GetConstant(node.PrgLoc), AbstractElementUtils.extractSingleAtomFromAE(pred).ToExpr());
        }
        /// <summary>
        /// Looks up the node and predicate behind v in VARS. An unregistered v makes the Dictionary
        /// indexer throw KeyNotFoundException.
        /// </summary>
        private void destructBVar(Variable v, out TopologyNode n, out IAbstractElement pred)
        {
            Pair<TopologyNode, IAbstractElement > vPred;
            lock (this)
            { vPred =  VARS[v]; }

            n = vPred.L;
            pred = vPred.R;
        }

        #region Program Constraint Symmetry--

        /// <summary>
        /// Drops every constraint that equals an earlier one after applying the node symmetry. It
        /// keeps the earliest of each group, in order. For each kept constraint that absorbed
        /// others, translations holds one variable renaming per dropped copy. Example: [A,B,C] with
        /// B the image of A gives [A,C] and translations {A:[map]}.
        /// </summary>
        private List<ProgramConstraint> getUniqueConstraints(List<ProgramConstraint> cnstrs, List<Bijection<TopologyNode, TopologyNode>> nodeSymm,
            out Map<ProgramConstraint, List<Map<Expr, Expr>>> translations)
        {
            translations = new Map<ProgramConstraint, List<Map<Expr, Expr>>>();
            // Without symmetries the input list itself is returned, with empty translations.
            if (nodeSymm.Count == 0) return cnstrs;

            List<ProgramConstraint> ret = new List<ProgramConstraint>();
            List<int> removed = new List<int>();
            // Only one symmetry is supported, so the inner loop over nodeSymm runs once.
            if (nodeSymm.Count > 1) throw new Exception("Don't know what to do with more than one symmetry...");

            List<Map<Expr, Expr>> translateBVars;
            Map<Expr, Expr> translate;
            for (int i = 0; i < cnstrs.Count; ++i)
            {
                if (removed.Contains(i)) continue;
                foreach (Bijection<TopologyNode, TopologyNode> map in nodeSymm)
                {
                    translateBVars = new List<Map<Expr,Expr>>();
                    for (int j = i + 1; j < cnstrs.Count; ++j)
                    {
                        if (removed.Contains(j)) continue;
                        if (identicalUptoMap(cnstrs[i], cnstrs[j], map, out translate))
                        {
                            removed.Add(j);
                            translateBVars.Add(translate);
                        }
                    }
                    if (translateBVars.Count > 0) translations.Add(cnstrs[i], translateBVars);
                    // Because only one symmetry is allowed, each kept constraint is added exactly
                    // once.
                    ret.Add(cnstrs[i]);
                }
            }
            return ret;
        }

        /// <summary>
        /// Decides whether pc1, with its unknowns renamed by the symmetry, has the same guarded,
        /// predicate and quantified facts on each side as pc2. If so, translate maps each bit of
        /// pc1's renamed nodes to the bit of the image node.
        /// </summary>
        private bool identicalUptoMap(ProgramConstraint pc1, ProgramConstraint pc2, Bijection<TopologyNode, TopologyNode> nodeSymm, out Map<Expr, Expr> translate)
        {
            bool retVal;
            
            Set<UnknownConjunct> ucUsed = new HybridSet<UnknownConjunct>();
            Set<UnknownConjunct> ucPC2 = new HybridSet<UnknownConjunct>();

            ucUsed.AddAll((pc1.Lhs as LIAHeapDom).Unknowns);
            ucUsed.AddAll((pc1.Rhs as LIAHeapDom).Unknowns);
            ucPC2.AddAll((pc2.Lhs as LIAHeapDom).Unknowns);
            ucPC2.AddAll((pc2.Rhs as LIAHeapDom).Unknowns);

            Set<GuardedFact> lhsU, lhsU_r, rhsU, rhsU_r, lhsU_2, rhsU_2;
            Set<QuantifiedFact> lhsQ, lhsQ_r, rhsQ, rhsQ_r, lhsQ_2, rhsQ_2;
            Set<PredicateFact> lhsP, lhsP_r, rhsP, rhsP_r, lhsP_2, rhsP_2;

            //first get the node mapping
            Bijection<UnknownConjunct, UnknownConjunct> ucMap = convertToUC(nodeSymm, ucUsed | ucPC2);

            // pc1's sides are cloned with renamed unknowns and pc2's are cloned unchanged. The
            // four cleanupSubstitutions calls act only on these clones.
            LIAHeapDom lhsUse = (pc1.Lhs as LIAHeapDom).Clone(ucMap) as LIAHeapDom;
            LIAHeapDom rhsUse = (pc1.Rhs as LIAHeapDom).Clone(ucMap) as LIAHeapDom;
            LIAHeapDom lhsPC2 = (pc2.Lhs as LIAHeapDom).Clone() as LIAHeapDom;
            LIAHeapDom rhsPC2 = (pc2.Rhs as LIAHeapDom).Clone() as LIAHeapDom;
            cleanupSubstitutions(lhsUse);
            cleanupSubstitutions(rhsUse);
            cleanupSubstitutions(lhsPC2);
            cleanupSubstitutions(rhsPC2);

            LIAHeapDom.TaggedFacts lhsU_fact = lhsUse.AllFacts;
            LIAHeapDom.TaggedFacts rhsU_fact = rhsUse.AllFacts;
            LIAHeapDom.TaggedFacts lhsV_fact = lhsPC2.AllFacts;
            LIAHeapDom.TaggedFacts rhsV_fact = rhsPC2.AllFacts;

            splitFacts(lhsU_fact, out lhsU, out lhsP, out lhsQ);
            splitFacts(rhsU_fact, out rhsU, out rhsP, out rhsQ);
            splitFacts(lhsV_fact, out lhsU_2, out lhsP_2, out lhsQ_2);
            splitFacts(rhsV_fact, out rhsU_2, out rhsP_2, out rhsQ_2);

            // Sizes are compared first, so set equality is only checked when the counts already
            // match.
            retVal = lhsU.Count == lhsU_2.Count && lhsP.Count == lhsP_2.Count && lhsQ.Count == lhsQ_2.Count
                  && rhsU.Count == rhsU_2.Count && rhsP.Count == rhsP_2.Count && rhsQ.Count == rhsQ_2.Count;

            retVal = retVal && lhsU.Equals(lhsU_2);
            retVal = retVal && lhsP.Equals(lhsP_2);
            retVal = retVal && lhsQ.Equals(lhsQ_2);
            retVal = retVal && rhsU.Equals(rhsU_2);
            retVal = retVal && rhsP.Equals(rhsP_2);
            retVal = retVal && rhsQ.Equals(rhsQ_2);

            // getBoolVar calls inside expandMap also register any new variables in VARS.
            translate = retVal ? expandMap( getTranslateMap(nodeSymm, ucUsed)) : null;
            return retVal;
        }
        /// <summary>
        /// Runs cleanupSubstitutions on every fact of each kind, so the fact comparisons in
        /// identicalUptoMap work on normalised forms.
        /// </summary>
        private static void cleanupSubstitutions(LIAHeapDom cFacts)
        {
            LIAHeapDom.TaggedFacts facts = cFacts.AllFacts;
            foreach (GuardedFact c in facts.Unquantified) c.cleanupSubstitutions();
            foreach (QuantifiedFact c in facts.Quantified) c.cleanupSubstitutions();
            foreach (PredicateFact c in facts.Predicated) c.cleanupSubstitutions();
        }
        /// <summary>
        /// Keeps the symmetry pairs only for the nodes of the given conjuncts.
        /// </summary>
        private Map<TopologyNode,TopologyNode> getTranslateMap(Bijection<TopologyNode, TopologyNode> nodeSymm, Set<UnknownConjunct> ucSet)
        {
            Map<TopologyNode, TopologyNode> translate = new Map<TopologyNode, TopologyNode>();
            TopologyNode n;
            foreach (UnknownConjunct uc in ucSet)
            {
                if (nodeSymm.ContainsFwdKey(n = new TopologyNode(uc)))
                    translate.Add(n, nodeSymm.LookupFwd(n));
            }
            return translate;
        }
        /// <summary>
        /// Lifts the node symmetry to conjuncts. A pair is mapped only when both of its nodes occur
        /// in ucSet, and every other conjunct maps to itself, so Clone never meets an unmapped
        /// unknown.
        /// </summary>
        private Bijection<UnknownConjunct, UnknownConjunct> convertToUC(Bijection<TopologyNode, TopologyNode> map, Set<UnknownConjunct> ucSet)
        {
            Bijection<UnknownConjunct, UnknownConjunct> ret = new Bijection<UnknownConjunct, UnknownConjunct>();

            Map<TopologyNode, UnknownConjunct> tmp = new Map<TopologyNode, UnknownConjunct>();
            foreach (UnknownConjunct uc in ucSet) tmp.Add(new TopologyNode(uc), uc);

            foreach (TopologyNode n in map.FwdKeys)
                if (tmp.ContainsKey(n) && tmp.ContainsKey(map.LookupFwd(n)))
                    ret.Add(tmp[n], tmp[map.LookupFwd(n)]);
            foreach (UnknownConjunct uc in ucSet) if (!ret.ContainsFwdKey(uc)) ret.Add(uc, uc);

            return ret;
        }
        /// <summary>
        /// Pairs each source node's bit with the image node's bit for the same predicate, using the
        /// source node's predicate list.
        /// </summary>
        private Map<Expr,Expr> expandMap(Map<TopologyNode,TopologyNode> translateMap)
        {
            Map<Expr, Expr> ret = new Map<Expr, Expr>();
            foreach (TopologyNode n in translateMap.Keys)
                foreach (IAbstractElement e in PREDS[n])
                    ret.Add(getBoolVar(n, e), getBoolVar(translateMap[n], e));
            return ret;
        }
        /// <summary>
        /// Copies each fact kind into its own set, so the comparisons ignore order.
        /// </summary>
        private void splitFacts(LIAHeapDom.TaggedFacts facts, out Set<GuardedFact> gf, out Set<PredicateFact> pf, out Set<QuantifiedFact> qf)
        {
            gf = new HybridSet<GuardedFact>(facts.Unquantified);
            pf = new HybridSet<PredicateFact>(facts.Predicated);
            qf = new HybridSet<QuantifiedFact>(facts.Quantified);
        }
        #endregion

    }
}
