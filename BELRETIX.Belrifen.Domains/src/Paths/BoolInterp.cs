/*
 * Turns constraints into boolean conditions over per-fact variables and hands them, in batches, to
 * a callback object. Each public entry point takes an object so it can run as a queued worker.
 * Each worker first calls CB.Acquire, resets its per-thread batches and takes a merged copy of the
 * solver's present and absent maps under a lock on the solver. It then builds and sends
 * conditions, flushes the last batch, calls CB.Release, bumps the shared finished counter and sets
 * the solver's end event once that counter equals the total. Constraint workers enumerate one
 * candidate fact per unknown and ask OptimalNegativeSolver what else each choice needs; loop-class
 * and equivalence-class workers emit fixed exclusivity and equivalence patterns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Z3;
using BELRETIX.Belrifen.ProgramDS;
using static BELRETIX.Belrifen.ProgramDS.Utils;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;

namespace BELRETIX.Belrifen.Domains.Paths
{
    public partial class BoolInterp
    {
        #region All the possible things!
        private ExpressionFactory EF;
        private Operator OR, AND, NOT, IMPLIES, IFF;
        /// <summary>
        /// Every candidate fact for each unknown, taken from the solver at construction; other
        /// members read it and never change it here.
        /// </summary>
        private Map<Unknown, Set<Fact>> FACTS;
        // The workers queued on one BoolInterp run at once, so what each of them builds is kept
        // per thread.
        [ThreadStatic] private static Map<Unknown, Set<Fact>> PRESENT, ABSENT;
        /// <summary>
        /// Besides building boolean variables, the solver is the lock object that guards every read
        /// of its PRESENT and ABSENT maps.
        /// </summary>
        private CnstrSolver Solver;
        private Statistics Stats;
        /// <summary>
        /// The current worker's batch of conditions not yet passed to CB; it is replaced by a new
        /// set after each hand-off.
        /// </summary>
        [ThreadStatic] private static Set<Expr> VC;
        /// <summary>
        /// Every condition the current worker sent, kept only for the debug printout at the end of
        /// a run.
        /// </summary>
        [ThreadStatic] private static Set<Expr> VCAcc;
        /// <summary>
        /// Finished-worker count shared by all threads, raised with Interlocked and compared with
        /// pcMax to set the solver's end event; it starts at -1 until CnstrFinished sets it.
        /// </summary>
        private int pcDispatchedCount;
        private int pcMax;
        /// <summary>
        /// Number of sendVC calls since this thread last merged the solver's present and absent
        /// maps; reset to zero on each pull.
        /// </summary>
        [ThreadStatic] private static int lastPulled;

        /// <summary>
        /// Gives the Acquire and Release pair that brackets every worker, and the SolutionsCB sink
        /// for each batch of conditions.
        /// </summary>
        private CallBacks_SAT CB;
        #endregion

        #region Constructor!
        /// <summary>
        /// Caches the expression factory and the five logical operators used to build conditions,
        /// and shares the solver's FACTS map; both counters stay at -1 until the dispatcher sets
        /// them.
        /// </summary>
        public BoolInterp(CnstrSolver solver, CallBacks_SAT cb)
        {
            EF = ExpressionFactory.GetInstance();
            OR = OperatorsFactory.GetInstance().OrOp;
            AND = OperatorsFactory.GetInstance().AndOp;
            NOT = OperatorsFactory.GetInstance().NegOp;
            IMPLIES = OperatorsFactory.GetInstance().ImpliesOp;
            IFF = OperatorsFactory.GetInstance().IffOp;
            Solver = solver;
            CB = cb;
            Stats = Statistics.GetInstance(Solver.DebugMode);
            FACTS = Solver.FACTS;
            pcDispatchedCount = -1;
            pcMax = -1;
        }

        /// <summary>
        /// The count of workers after which the solver's end event is set; each worker compares the
        /// shared counter with it after incrementing.
        /// </summary>
        public int TotalCnstr
        {
            set { pcMax = value; }
        }
        /// <summary>
        /// Seeds the finished counter, so work already done before this instance's workers start
        /// still counts toward TotalCnstr.
        /// </summary>
        public int CnstrFinished
        {
            set { pcDispatchedCount = value; }
        }
        /// <summary>
        /// When set, every constraint handled by GetVC must have an entry, since its event is
        /// looked up by key and set when that worker ends.
        /// </summary>
        public Dictionary<Cnstr, ManualResetEvent> EndEventCallback
        {
            set { EndEvent = value; }
        }
        /// <summary>
        /// Same as EndEventCallback, but looked up by GetEqClassVC for equivalence-class
        /// constraints.
        /// </summary>
        public Dictionary<EquivalenceClass.EqClassCnstr, ManualResetEvent> EqClassEndEventCallback
        {
            set { EqClassEndEvent = value; }
        }

        private Dictionary<Cnstr, ManualResetEvent> EndEvent;
        private Dictionary<EquivalenceClass.EqClassCnstr, ManualResetEvent> EqClassEndEvent;

        /// <summary>
        /// Merges the given map into this thread's PRESENT, but first throws if any unknown would
        /// share a fact with this thread's ABSENT.
        /// </summary>
        private Map<Unknown, Set<Fact>> PresentPREDS
        {
            set 
            {
                checkDistinct(ABSENT, value);
                foreach (Unknown n in value.Keys)
                    augment(PRESENT, n, value[n]);
                               
            }
        }

        /// <summary>
        /// Mirror of PresentPREDS: merges into ABSENT after checking the incoming facts against
        /// PRESENT. Since merges only add, a fact pulled as present earlier makes a later pull that
        /// lists it as absent throw.
        /// </summary>
        private Map<Unknown, Set<Fact>> AbsentPREDS
        {
            set
            {
                checkDistinct(PRESENT, value);
                foreach (Unknown n in value.Keys)
                    augment(ABSENT, n, value[n]);
            }
        }
        /// <summary>
        /// Only unknowns that are keys in both maps are compared, so a fact may sit in one map
        /// under one unknown and in the other map under another unknown.
        /// </summary>
        private void checkDistinct(Map<Unknown, Set<Fact>> A, Map<Unknown, Set<Fact>> B)
        {
            List<Unknown> common = ListUtils.ListIntersect<Unknown>(A.Keys.ToList(), B.Keys.ToList());
            foreach (Unknown n in common)
                if ((A[n] & B[n]).Count != 0)
                    throw new Exception("Same predicate apparently is both present and absent");
        }
        
        /// <summary>
        /// Adds the facts to the set already held for n, or makes the given set the entry for n
        /// when there is none.
        /// </summary>
        private void augment(Map<Unknown, Set<Fact>> map, Unknown n, Set<Fact> facts)
        {
            if (map.ContainsKey(n))
                map[n].AddAll(facts);
            else
                map.Add(n, facts);
        }
        #endregion

        #region VC stuff
        #region Public Stuff
        /// <summary>
        /// Entry point for a queued worker; the state object is cast to a Cnstr.
        /// </summary>
        public void GetVC(object c)
        {
            GetVC(c as Cnstr);
        }
        /// <summary>
        /// Handles a single implication constraint. It enumerates every allowed choice of one fact
        /// per unknown, sends a condition for each choice that needs one, then sends the
        /// disjunction of the choices that can work. The order is fixed: CB.Acquire, reset
        /// per-thread state, pull solver maps, generate, flush, CB.Release, then count and signal.
        /// </summary>
        private void GetVC(Cnstr c)
        {
            //Need to take acquire the lock here before we start
            //doing anything...

            //All the other shit!
            List<Unknown> posNodes;
            AllPossibleEnumerator<Fact> posSolnIter;
            ConjunctiveFact lhs, rhs;
            Expr vc;

            List<Unknown> erasedUList = new List<Unknown>(); //temporary
            List<Fact> tupleList = new List<Fact>(); //temporary
            List<Expr> validLhs = new List<Expr>();
            int solutionsComputed = 0;

            // Held for the whole analysis, including the final flush, and released only after the
            // last batch is handed to CB.
            CB.Acquire();

            #region Debug Block
            if (Solver.DebugMode)
                Console.WriteLine("#*#*#*#* Worker {0} STARTED on {1}", Thread.CurrentThread.GetHashCode(), c.ID);
            #endregion

            #region Debug
            if (Solver.DebugMode)
                Console.WriteLine("[" + Thread.CurrentThread.GetHashCode() + "] For Cnstr:\n" + c + "\n");
            #endregion

            // The batch sets are thread-static and the thread may have run another worker before,
            // so they are reset before anything is sent.
            VC = new HybridSet<Expr>();
            VCAcc = new HybridSet<Expr>();

            // PRESENT and ABSENT start empty and take one merged copy of the solver's maps. That
            // copy is made under the solver lock so it does not interleave with changes the solver
            // makes to those maps under the same lock.
            lock(Solver)
            {
                PRESENT = new Map<Unknown,Set<Fact>>();
                ABSENT = new Map<Unknown,Set<Fact>>();
                PresentPREDS = Solver.PRESENT;
                AbsentPREDS = Solver.ABSENT;

                lastPulled = 0;
            }

            lhs = c.Lhs;
            rhs = c.Rhs;
            // Collects the unknowns of the constraint from the negated left side joined with the
            // right side.
            U uList = new U(lhs).Negate() | new U(rhs);
            // The +uList and ~uList parts are joined and reduced to erased forms with no
            // duplicates; the resulting order fixes which position in each tuple belongs to which
            // unknown.
            erasedUList = eraseVersions(+uList | ~uList);
            posNodes = erasedUList;
            // Candidate facts per unknown, minus those already absent, with a true fact standing
            // in for a non-expression unknown that has none left.
            Map<Unknown, Set<Fact>> posMap = getPossiblePos(posNodes);
            // The enumerator is fed the candidate arrays in posNodes order, so element i of each
            // tuple it yields is a fact for posNodes[i].
            posSolnIter = getPosTuples(posNodes, posMap);
            // For each non-expression unknown, the condition that none of its non-true facts is
            // chosen is seeded into validLhs. It becomes one more disjunct of the final OR, so
            // picking no real fact stays an allowed outcome.
            validLhs.AddRange(getTrueForPos(posNodes));

            // With no unknowns, GetVC runs once on the empty tuple. It either returns a NOT or
            // finds the implication valid, which adds nothing to validLhs.
            if (erasedUList.Count == 0)
            {
                //For RULE 3.
                if ((vc = GetVC(ref validLhs, tupleList, erasedUList, uList, lhs, rhs)) != null)
                    sendVC(vc, c);
                if (validLhs.Count != 0)
                    throw new Exception("pos was empty.");
            }
            else
            {
                #region Debug block
                Console.WriteLine("{0} Starting.", Thread.CurrentThread.GetHashCode());
                #endregion

                // ABSENT can grow during this loop, because sendVC periodically pulls the solver
                // maps, so each tuple is checked again before any work is spent on it.
                foreach (List<Fact> tuple in posSolnIter)
                {
                    if (!isStillValid(erasedUList, tuple))
                        continue;

                    #region Debug block
                    debug(c.ID, solutionsComputed, tuple, uList, posNodes, lhs, rhs);
                    #endregion

                    // A non-null result is either a ban on this tuple or an implication from the
                    // tuple to what it needs. When the tuple can work, its own condition is also
                    // added to validLhs.
                    if ((vc = GetVC(ref validLhs, tuple, posNodes, uList, lhs,rhs)) != null)
                    {
                        sendVC(vc, c);
                    }
                    solutionsComputed++;
                }
                // Requires that at least one of the workable choices collected in validLhs is
                // taken; with a single entry getExpr sends that entry as it is.
                if(validLhs.Count != 0)
                    sendVC(getExpr(OR, validLhs), c);
            }

            #region Debug
            if (Solver.DebugMode)
            {
                Console.WriteLine("[" + Thread.CurrentThread.GetHashCode() + "] We generated:\n");
                foreach (Expr exp in VCAcc)
                    Console.WriteLine("[" + Thread.CurrentThread.GetHashCode() + "] " + Solver.PredInterp(exp));
            }
            #endregion

            // Sends whatever is left in the batch, even an empty set, so CB gets one final call
            // for this constraint.
            flushVC(c);

            #region Debug Block
            if (Solver.DebugMode)
                Console.WriteLine("#*#*#*#* Worker {0} DONE analyzing {1}", Thread.CurrentThread.GetHashCode(), c.ID);
            #endregion

            //Need to release the lock here!
            CB.Release();

            // Done after CB.Release, so the end event is only set after every counted worker has
            // released CB.
            Interlocked.Increment(ref pcDispatchedCount);

            Console.Write("\t\t\t\tStatus: {0}/{1}\r", pcDispatchedCount, pcMax);

            if (pcDispatchedCount == pcMax)
                Solver.EndEvent.Set();

            // Each constraint's own event is set after the shared counter is updated, for callers
            // waiting on that one constraint.
            if (EndEvent != null)
                EndEvent[c].Set();   
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Going through a set removes duplicates when two versions erase to the same unknown; the
        /// list order comes from that set.
        /// </summary>
        private List<Unknown> eraseVersions(Set<Unknown> uList)
        {
            Set<Unknown> erasedUList = new HybridSet<Unknown>();
            foreach (Unknown u in uList)
                erasedUList.Add(u.Erased());
            return erasedUList.ToList();
        }

        /// <summary>
        /// For each non-expression unknown, builds the AND of the negated variables of all its
        /// non-true facts. For example, with facts {true, p, q} it gives NOT b(p) AND NOT b(q);
        /// getExpr throws if no non-true fact is left.
        /// </summary>
        private List<Expr> getTrueForPos(List<Unknown> posNodes)
        {
            List<Expr> trueExprs = new List<Expr>();
            List<Expr> bVars;

            foreach (Unknown n in posNodes)
            {
                // Expression unknowns must take a real fact, so they get no such "nothing chosen"
                // option.
                if (n is UnknownExpression)
                    continue;

                bVars = new List<Expr>();
                foreach (Fact f in FACTS[n])
                    if (!f.IsTrue())
                        bVars.Add(ExpressionFactory.GetInstance().GetCompoundExpr(OperatorsFactory.GetInstance().NegOp, Solver.getBoolVar(n, f)));
                trueExprs.Add(getExpr(AND, bVars));
            }
            
            return trueExprs;
        }

        /// <summary>
        /// Passes the batch set itself to CB and starts a new one, so this thread never adds to a
        /// set CB already holds.
        /// </summary>
        private void flushVC(Cnstr pc)
        {
            CB.SolutionsCB(VC, pc);
            VC = new HybridSet<Expr>();
        }

        private void sendVC(Expr vc, List<Map<Expr, Expr>> translations, Cnstr pc)
        {
            throw new Exception("Never called. We do not maintain translations in this svn-branch.");
        }

        /// <summary>
        /// Adds to both the batch and the debug log. A batch is handed to CB once it reaches
        /// CHILD_EPOCH conditions. Every PULL_TIMEOUT sends, the solver's present and absent maps
        /// are merged in again, so later tuples and negative solutions see the new facts.
        /// </summary>
        private void sendVC(Expr vc, Cnstr pc)
        {
            VC.Add(vc);
            VCAcc.Add(vc);

            if (VC.Count >= MultiThreadedParams.CHILD_EPOCH)
            {
                CB.SolutionsCB(VC, pc);
                VC = new HybridSet<Expr>();
            }

            // The counter is reset before the pull, so the next pull happens after PULL_TIMEOUT
            // further sends.
            if ((++lastPulled) >= MultiThreadedParams.PULL_TIMEOUT)
            {
                lastPulled = 0;

                lock (Solver)
                {
                    PresentPREDS = Solver.PRESENT;
                    AbsentPREDS = Solver.ABSENT;
                }
            }
        }

        private bool hasEmpty(Map<Unknown, Set<Fact>> predMap)
        {
            foreach (Unknown n in predMap.Keys)
                if (predMap[n].Count == 0)
                    return true;
            return false;
        }
        #endregion

        #region bool interp for x-forms!
        /* State of mind right now: consider the cnstr, 
         * 
         * expr && neg ==> exists pos
         * 
         * so remove all neg-tuples that contradict this cnstr.
         * do not enumerate any such neg-tuples.
         * 
         * Considering the above, we now "actually do stuff."
         */

        private Map<Unknown, Set<Fact>> getPossiblePos(List<Unknown> pos)
        {
            // Builds the starting candidates for each unknown from this thread's ABSENT as it was
            // when the worker began; facts that become absent later are filtered out by
            // isStillValid.
            Map<Unknown, Set<Fact>> possible = new Map<Unknown, Set<Fact>>();
            foreach (Unknown u in pos)
            {
                if (ABSENT.ContainsKey(u))
                    possible.Add(u, FACTS[u] - ABSENT[u]);
                else
                    possible.Add(u, FACTS[u]);
                // When every fact is absent, a non-expression unknown still gets the true fact so
                // enumeration has a choice, while an expression unknown has no way out and the run
                // fails.
                if (possible[u].Count == 0)
                {
                    if (u is UnknownExpression)
                        throw new Exception("No possibilities remaining for expression!");
                    else
                        possible[u].Add(Fact.GetFact(AbstractElementUtils.GetTrue().ToAbstractElement(false)));
                }
            }
            return possible;
        }
        #endregion

        #region Some more helpers!
        /* We are just checking that none of the facts currently in use contradicts the currently known facts.
         * this needs to be checked because the negative part is progressively added in each iteration and
         * during the iteration we need ot consider that! */
        private bool isStillValid(List<Unknown> nodes, List<Fact> facts)
        {
            // Positions match because both lists follow posNodes order; a tuple is dropped as soon
            // as any chosen fact has become absent for its unknown.
            if (nodes.Count != facts.Count)
                throw new Exception("Mismatch");
            for (int i = 0; i < nodes.Count; i++)
                if (ABSENT.ContainsKey(nodes[i]) && ABSENT[nodes[i]].Contains(facts[i]))
                    return false;
            return true;
        }
        #endregion
        #region Debug version of the above helpers
        private void debug(ConjunctiveFact lhs1, ConjunctiveFact rhs1)
        {
            #region Debug
            if (Solver.DebugMode)
                Console.WriteLine("Getting optimal negative solutions for:\n" +
                    lhs1 + "\n" +
                    "==>\n" +
                    rhs1);
            #endregion
        }
        private void debugEmpty(List<Unknown> pos, List<Fact> tuple)
        {
            if (!Solver.DebugMode)
                return;           
            Console.WriteLine("DEBUGGING: Sending a NOT because we can't find a solution");
        }

        private void debug(int pcID, int cID, List<Fact> tuple, U u, List<Unknown> pos, ConjunctiveFact lhs, ConjunctiveFact rhs)
        {
        }
        #endregion
        #region Main VC Code!
        /// <summary>
        /// Handles one tuple. It instantiates both sides with the chosen facts and forms nec, the
        /// AND of the chosen non-trivial facts' variables. If no negative unknown is left, Z3
        /// decides the implication. Otherwise it asks for optimal negative solutions. It returns a
        /// ban (NOT nec, or false), null when nothing must be sent, or nec IMPLIES OR of solutions.
        /// Example: tuple (u1: f1, u2: f2) with solutions {v: g} and {v: h, k} gives b(u1,f1) AND
        /// b(u2,f2) IMPLIES b(v,g) OR (b(v,h) AND b(v,k)).
        /// </summary>
        private Expr GetVC(ref List<Expr> validLhs, List<Fact> tuple, List<Unknown> pos, U u, ConjunctiveFact lhs, ConjunctiveFact rhs)
        {
            Expr vc, nec;
            List<Expr> possible = new List<Expr>();
            Map<Unknown, Set<Fact>> posMap = new Map<Unknown, Set<Fact>>();

            // Each unknown maps to a one-element set holding its fact from the tuple, which is the
            // form both Instantiate and GenBC take.
            for (int i = 0; i < pos.Count; i++)
                posMap.Add(pos[i], new HybridSet<Fact>() { tuple[i] });

            Map<Unknown, Set<Fact>> solMap1, solMap2;

            // Both sides are instantiated with the same chosen facts; the maps returned through
            // out are joined and passed on to the negative solver.
            ConjunctiveFact l = new InstantiateUnknowns(lhs).Instantiate(posMap, +u | ~u, out solMap1);

            ConjunctiveFact r = new InstantiateUnknowns(rhs).Instantiate(posMap, +u | ~u, out solMap2);

            // Null when every chosen fact is the true fact of a non-expression unknown, meaning
            // the tuple places no condition of its own.
            nec = GenBC(posMap); 
            // Only negative unknowns that still appear in the instantiated sides need solving;
            // comparison is on erased forms.
            List<Unknown> relevantUnkns = getRelevantUnknowns(eraseVersions(-u), l, r);

            // With no negative unknowns left in the instantiated sides, the implication either
            // holds or fails outright. On failure the tuple is ruled out with NOT nec, or with false
            // when nec is null; on success nec is collected in validLhs.
            if (relevantUnkns.Count == 0)
            {
                if (!implies(l, r))
                {
                    implies(l, r);
                    return nec == null ? EF.GetConstant(false) : EF.GetCompoundExpr(NOT, nec);
                }
                else
                {
                    if (nec != null)
                        validLhs.Add(nec);
                    return null;
                }
            }

            debug(l, r);

            // Receives this thread's FACTS, ABSENT and PRESENT views, so its answers reflect what
            // this worker has pulled so far.
            OptimalNegativeSolver optSol 
                = new OptimalNegativeSolver(FACTS, ABSENT, PRESENT, 4, Solver.DebugMode);
            Set<Map<Unknown, Set<Fact>>> optSolutions 
                = optSol.GetOptimalNegativeSolutions(relevantUnkns, -u, solMap1 | solMap2, l, r);

            gatherStats(optSolutions);
            
            // When no negative solution exists, the current tuple cannot satisfy the constraint,
            // so its choice is forbidden (with no tuple condition, the constraint cannot hold).
            if (optSolutions.Count == 0)
            {
                #region Debug block
                debugEmpty(pos, tuple);
                #endregion
                //This should not reach in the original framework.
                return nec == null ? EF.GetConstant(false) : EF.GetCompoundExpr(NOT, nec);
            }
            else
            {
                // The tuple is workable, so its condition joins validLhs even when no implication
                // is returned below.
                if (nec != null)
                    validLhs.Add(nec);

                Expr temp;
                // A solution whose facts are all trivial yields null from GenBC and adds no
                // disjunct.
                foreach (Map<Unknown, Set<Fact>> optMap in optSolutions)
                {
                    temp = GenBC(optMap);
                    if (temp != null)
                        possible.Add(temp);
                }
                // Reached when every solution yields null from GenBC, so the tuple is satisfied
                // without any negative choice and no condition is needed.
                if (possible.Count == 0)
                    return null;
                else
                {
                    // When nec is null the disjunction is sent without a guard, so at least one
                    // solution must then hold.
                    vc = getExpr(OR, possible);
                    if(nec != null)
                        return EF.GetCompoundExpr(IMPLIES, nec, vc);
                    else
                        return vc;
                }
                
            }
        }

        /// <summary>
        /// Intersects the erased negative unknowns with the erased unknowns still present in either
        /// side; the result follows the order of the set built from erasedNeg.
        /// </summary>
        private List<Unknown> getRelevantUnknowns(List<Unknown> erasedNeg, ConjunctiveFact lhs, ConjunctiveFact rhs)
        {
            Set<Unknown> unknowns = lhs.Unknowns | rhs.Unknowns;
            Set<Unknown> erasedUnknowns = new HybridSet<Unknown>();
            foreach (Unknown u in unknowns)
                erasedUnknowns.Add(u.Erased());
            return ((new HybridSet<Unknown>(erasedNeg) & erasedUnknowns).ToList());
        }

        private void gatherStats(Set<Map<Unknown, Set<Fact>>> T)
        {
            foreach (Map<Unknown, Set<Fact>> it in T)
                Stats.addOptNeg(it);
        }
        #endregion
        #region Pieces
        /// <summary>
        /// Turns each unknown's candidate set into an array in posNodes order, so tuple positions
        /// line up with posNodes.
        /// </summary>
        private AllPossibleEnumerator<Fact> getPosTuples(List<Unknown> posNodes, Map<Unknown, Set<Fact>> posMap)
        {
            List<Fact[]> posRelevantFacts = new List<Fact[]>();
            foreach (Unknown n in posNodes)
                posRelevantFacts.Add(posMap[n].ToArray());
            return new AllPossibleEnumerator<Fact>(posRelevantFacts);
        }

        /// <summary>
        /// Asks Z3 whether the instantiated left side implies the instantiated right side.
        /// </summary>
        private bool implies(ConjunctiveFact l, ConjunctiveFact r)
        {
            return Z3TheoremProver.GetInstance().CheckImplication(l, r);
        }

        /// <summary>
        /// ANDs the variables for every fact in the map, leaving out the true fact of
        /// non-expression unknowns because choosing it asks nothing. For example, {u: {true}, e:
        /// {x}} with e an expression unknown gives just b(e,x). Returns null when nothing is left.
        /// </summary>
        private Expr GenBC(Map<Unknown, Set<Fact>> map)
        {
            List<Expr> bVars = new List<Expr>();
            foreach (Unknown n in map.Keys)
                foreach (Fact f in map[n])
                    if (n is UnknownExpression || !f.IsTrue())
                        bVars.Add(Solver.getBoolVar(n, f));
            if (bVars.Count == 0)
                return null;
            return getExpr(AND, bVars);
        }

        /// <summary>
        /// A single operand is returned as it is rather than wrapped, and an empty list throws, so
        /// callers must make sure at least one operand exists.
        /// </summary>
        private Expr getExpr(Operator op, List<Expr> bvars)
        {
            if (bvars.Count == 0)
                throw new Exception("Empty set is meaningless here");
            if (bvars.Count == 1)
                return bvars[0];
            return EF.GetCompoundExpr(op, bvars);
        }
        #endregion
        #endregion

        #region VC stuff for loopClass
        #region Public Stuff
        /// <summary>
        /// Entry point for a queued worker; the state object is cast to a loop-class constraint.
        /// </summary>
        public void GetLoopClassVC(object c)
        {
            GetLoopClassVC(c as LoopClass.LoopClassCnstr);
        }
        /// <summary>
        /// Same per-worker steps as GetVC for a loop-class constraint, except the final flush
        /// passes null as the constraint and no per-constraint event is set.
        /// </summary>
        private void GetLoopClassVC(LoopClass.LoopClassCnstr c)
        {
            //Need to take acquire the lock here before we start
            //doing anything...
            CB.Acquire();

            #region Debug Block
            if (Solver.DebugMode)
                Console.WriteLine("#*#*#*#* Worker {0} STARTED on {1}", Thread.CurrentThread.GetHashCode(), c);
            #endregion

            VC = new HybridSet<Expr>();
            VCAcc = new HybridSet<Expr>();

            Expr vc;

            //Update from the solver.
            lock(Solver)
            {
                PRESENT = new Map<Unknown, Set<Fact>>();
                ABSENT = new Map<Unknown, Set<Fact>>();
                PresentPREDS = Solver.PRESENT;
                AbsentPREDS = Solver.ABSENT;

                lastPulled = 0;
            }

            LoopClass.LoopClassType type = c.Type;

            // Only the ranking-function kind sends conditions; any other kind reaches the flush
            // with an empty batch.
            switch (type)
            {
                case LoopClass.LoopClassType.RANKINGFN:
                    GetLoopClassVC(c as LoopClass.RankingFn);
                    break;
            }

            #region Debug
            if (Solver.DebugMode)
            {
                Console.WriteLine("[" + Thread.CurrentThread.GetHashCode() + "] We generated:\n");
                foreach (Expr exp in VCAcc)
                    Console.WriteLine("[" + Thread.CurrentThread.GetHashCode() + "] " + Solver.PredInterp(exp));
            }
            #endregion

            flushVC(null);

            #region Debug Block
            if (Solver.DebugMode)
                Console.WriteLine("#*#*#*#* Worker {0} DONE analyzing {1}", Thread.CurrentThread.GetHashCode(), c);
            #endregion

            //Need to release the lock here!
            CB.Release();

            // Counting works as in GetVC, so loop-class workers add to the same total.
            Interlocked.Increment(ref pcDispatchedCount);

            if (pcDispatchedCount == pcMax)
                Solver.EndEvent.Set();
        }

        #endregion

        #region Debug version of the above helpers
        #endregion

        #region Main VC Code!
        /// <summary>
        /// For a ranking function, sends a mutual-exclusion condition for each guard. It then ties
        /// each ranking fact's variable by IFF to its mapped guard's variable. For guards g1, g2
        /// and g3 the first condition is g1 IMPLIES (NOT g2 AND NOT g3).
        /// </summary>
        private void GetLoopClassVC(LoopClass.RankingFn rfnCnstr)
        {
            Expr vc;
            Dictionary<Fact, Expr> rankVars, guardVars;
            List<Expr> all, others;

            rankVars = getBVars(rfnCnstr.RankUnknown, rfnCnstr.RankExprs);
            guardVars = getBVars(rfnCnstr.GuardUnknown, rfnCnstr.GuardPreds);
            all = new List<Expr>(guardVars.Values);

            // Guards must be mutually exclusive: each guard implies that all the others are false.
            // With a single guard there is nothing to exclude, so no condition is generated.
            foreach (Expr guard in all)
            {
                if (all.Count < 2)
                    break;
                others = new List<Expr>(all);
                others.Remove(guard);
                Expr neg = getExpr(AND, others.ConvertAll<Expr>(delegate(Expr a)
                {
                    return EF.GetCompoundExpr(NOT, a);
                }));
                vc = EF.GetCompoundExpr(IMPLIES, guard, neg);
                sendVC(vc, null);
            }
            // Each mapped fact must be a key of rankVars, and its mapped guard fact must be a key
            // of guardVars; otherwise the dictionary lookup throws.
            foreach (Fact f in rfnCnstr.Mapping.Keys)
            {
                vc = EF.GetCompoundExpr(IFF, rankVars[f], guardVars[rfnCnstr.Mapping[f]]);
                sendVC(vc, null);
            }
        }

        #endregion      
        #endregion

        #region VC stuff for Equivalence Classes!
        #region Public Stuff
        /// <summary>
        /// Entry point for a queued worker; the state object is cast to an equivalence-class
        /// constraint.
        /// </summary>
        public void GetEqClassVC(object c)
        {
            GetEqClassVC(c as EquivalenceClass.EqClassCnstr);
        }
        /// <summary>
        /// Same per-worker steps as GetVC for an equivalence class: flush with null, count toward
        /// the shared total, then set this class's own event when EqClassEndEvent is set.
        /// </summary>
        public void GetEqClassVC(EquivalenceClass.EqClassCnstr c)
        {
            CB.Acquire();

            #region Debug Block
            if (Solver.DebugMode)
                Console.WriteLine("#*#*#*#* Worker {0} STARTED on {1}", Thread.CurrentThread.GetHashCode(), c);
            #endregion

            VC = new HybridSet<Expr>();
            VCAcc = new HybridSet<Expr>();

            Expr vc;

            //Update from the solver.
            lock(Solver)
            {
                PRESENT = new Map<Unknown, Set<Fact>>();
                ABSENT = new Map<Unknown, Set<Fact>>();
                PresentPREDS = Solver.PRESENT;
                AbsentPREDS = Solver.ABSENT;

                lastPulled = 0;
            }

            EquivalenceClass.EqClassType type = c.Type;

            // Only the index-distinct kind sends conditions; any other kind flushes an empty
            // batch.
            switch (type)
            {
                case EquivalenceClass.EqClassType.INDEX_DISTINCT:
                    GetEqClassVC(c as EquivalenceClass.IndexDistinct);
                    break;
            }

            #region Debug
            if (Solver.DebugMode)
            {
                Console.WriteLine("[" + Thread.CurrentThread.GetHashCode() + "] We generated:\n");
                foreach (Expr exp in VCAcc)
                    Console.WriteLine("[" + Thread.CurrentThread.GetHashCode() + "] " + Solver.PredInterp(exp));
            }
            #endregion

            flushVC(null);

            #region Debug Block
            if (Solver.DebugMode)
                Console.WriteLine("#*#*#*#* Worker {0} DONE analyzing {1}", Thread.CurrentThread.GetHashCode(), c);
            #endregion

            CB.Release();

            Interlocked.Increment(ref pcDispatchedCount);

            if (pcDispatchedCount == pcMax)
                Solver.EndEvent.Set();

            if (EqClassEndEvent != null)
                EqClassEndEvent[c].Set();
        }
        #endregion

        #region Debug version of the above helpers
        #endregion

        #region Main VC code.
        //In index distinct, the generation is simple. In each equivalence class,
        //either one is true or none.
        private void GetEqClassVC(EquivalenceClass.IndexDistinct indexEq)
        {
            // For each node, sends pairwise exclusion within its cluster, then the OR of all
            // cluster variables. Together these ask for exactly one fact per cluster: with {a, b,
            // c} they give a IMPLIES (NOT b AND NOT c) and so on, plus a OR b OR c.
            Expr vc;
            
            foreach(Unknown n in indexEq.Nodes)
            {
                Dictionary<Fact, Expr> bVars;
                Set<Fact> cluster = indexEq.GetClusters(n);
                bVars = getBVars(n, cluster);

                // A one-fact cluster needs no exclusion, and the OR below then forces that fact's
                // variable true.
                if (cluster.Count > 1)
                {
                    foreach (Fact f in cluster)
                    {
                        Set<Fact> others = new HybridSet<Fact>(cluster);
                        others.Remove(f);
                        Expr neg = getExpr(AND, others.ToList().ConvertAll<Expr>(delegate(Fact a)
                        {
                            return EF.GetCompoundExpr(NOT, bVars[a]);
                        }));
                        vc = EF.GetCompoundExpr(IMPLIES, bVars[f], neg);
                        sendVC(vc, null);
                    }
                }

                // An empty cluster makes getExpr throw.
                vc = getExpr(OR, new List<Expr>(bVars.Values));
                sendVC(vc, null);
            }
        }
        #endregion
        #endregion

        #region General helper
        /// <summary>
        /// Maps each fact in the cluster to the solver's boolean variable for the pair (n, fact).
        /// </summary>
        private Dictionary<Fact, Expr> getBVars(Unknown n, Set<Fact> cluster)
        {
            Dictionary<Fact, Expr> ret = new Dictionary<Fact, Expr>();
            foreach (Fact f in cluster)
                ret.Add(f, Solver.getBoolVar(n, f));
            return ret;
        }
        #endregion
    }
}
