/*
 * Turns each program constraint, an implication whose sides hold unknown predicate slots, into
 * boolean clauses over the solver's per-node predicate variables. GetVC primes the rhs unknowns
 * and tries each choice of one candidate predicate per positive slot. For each choice it either
 * checks the instantiated implication with Z3 or asks OptimalNegativeSolver for optimal fillings
 * of the negative slots. Clauses are batched in VC for CB.SolutionsCB, while PRESENT and ABSENT
 * snapshots of the solver's knowledge are refreshed under a lock on Solver. GetEqClassVC adds
 * clauses for equivalence classes, and both entry points run between CB.Acquire and CB.Release and
 * advance a shared completion counter.
 */
using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;
using static BELRETIX.Belrifen.ProgramDS.Utils;
using System.Threading;
using System.Linq;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class BoolInterp
    {
        /// <summary>
        /// Operators and factory are fetched once so every clause built below uses the same
        /// singleton instances.
        /// </summary>
        private ExpressionFactory EF;
        private Operator OR;
        private Operator AND;
        private Operator NOT;
        private Operator IMPLIES;
        private Operator IFF;

        /// <summary>
        /// Candidate predicates per node, holding both the solver's nodes and their primed copies,
        /// so lookups on primed rhs nodes succeed.
        /// </summary>
        Map<TopologyNode, Set<IAbstractElement>> PREDS;
        /// <summary>
        /// Per-call snapshots of predicates the solver has marked present or absent, keyed by both
        /// unprimed and primed nodes; they are rebuilt at the start of each worker call and only
        /// grow afterwards.
        /// </summary>
        Map<TopologyNode, Set<IAbstractElement>> PRESENT;
        Map<TopologyNode, Set<IAbstractElement>> ABSENT;
        
        private VCSolver_SAT Solver;
        private QStatistics Stats;

        /// <summary>
        /// Shared by every instance and advanced with Interlocked; when it reaches pcMax the last
        /// worker sets Solver.EndEvent. The constructor resets it to 0 and pcMax to -1, so the
        /// event cannot fire until TotalCnstr is assigned.
        /// </summary>
        public static int pcDispatchedCount = 0;
        public static int pcMax = 0;
        
        /// <summary>
        /// VC holds clauses not yet passed to the callback; VCAcc keeps all clauses of the current
        /// call, and is read only for debug output.
        /// </summary>
        private Set<Expr> VC;
        private Set<Expr> VCAcc; /* accumulated */
        /// <summary>
        /// Number of sendVC calls since PRESENT and ABSENT were last refreshed from the solver.
        /// </summary>
        private int lastPulled;
        private CallBacks_SAT CB;

        /// <summary>
        /// Maps a constraint to substitutions that yield equivalent constraints; every clause for
        /// it is also sent in each substituted form. GetVC calls ContainsKey on it, so SimilarPC
        /// must be assigned before GetVC runs.
        /// </summary>
        private Map<ProgramConstraint, List<Map<Expr, Expr>>> Duplicates;
        public Map<ProgramConstraint, List<Map<Expr, Expr>>> SimilarPC { set { Duplicates = value; } }

        public BoolInterp(VCSolver_SAT solver, CallBacks_SAT cb)
        {
            EF = ExpressionFactory.GetInstance();
            OR = OperatorsFactory.GetInstance().OrOp;
            AND = OperatorsFactory.GetInstance().AndOp;
            NOT = OperatorsFactory.GetInstance().NegOp;
            IMPLIES = OperatorsFactory.GetInstance().ImpliesOp;
            IFF = OperatorsFactory.GetInstance().IffOp;

            Solver = solver;
            CB = cb;
            Duplicates = null;
            Stats = QStatistics.GetInstance(Solver.DebugMode);

            // Joins the solver's predicate map with a primed copy; the primed copy shares the
            // solver's value sets.
            PREDS = Solver.PREDS | getPrimed(Solver.PREDS);

            pcDispatchedCount = 0;
            pcMax = -1;
        }

        /// <summary>
        /// Total number of worker calls expected; the completion check compares pcDispatchedCount
        /// against it.
        /// </summary>
        public int TotalCnstr { set { pcMax = value; } }

        /// <summary>
        /// Merges a solver map into PRESENT under each node and its primed twin, after checking
        /// that nothing is also in ABSENT.
        /// </summary>
        private Map<TopologyNode, Set<IAbstractElement>> PresentPREDS
        {
            set
            {
                checkDistinct(ABSENT, value);

                foreach (TopologyNode n in value.Keys)
                {
                    augment(PRESENT, n, value[n]);
                    augment(PRESENT, getPrimed(n), value[n]);
                }
            }
        }
        /// <summary>
        /// Mirror of PresentPREDS for ABSENT, checked against PRESENT.
        /// </summary>
        private Map<TopologyNode, Set<IAbstractElement>> AbsentPREDS
        {
            set
            {
                checkDistinct(PRESENT, value);

                foreach (TopologyNode n in value.Keys)
                {
                    augment(ABSENT, n, value[n]);
                    augment(ABSENT, getPrimed(n), value[n]);
                }
            }
        }

        /// <summary>
        /// Compares only nodes found in both maps and throws as soon as one predicate is in both
        /// sets for the same node.
        /// </summary>
        private void checkDistinct(Map<TopologyNode, Set<IAbstractElement>> A, Map<TopologyNode, Set<IAbstractElement>> B)
        {
            List<TopologyNode> nodes = ListUtils.ListIntersect(A.Keys.ToList(), B.Keys.ToList());
            foreach (TopologyNode n in nodes)
                if ((A[n] & B[n]).Count != 0)
                    throw new Exception("Same predicate apparently is both present and absent");
        }
        /// <summary>
        /// Stores the given set object itself when the key is new, so a later AddAll on that key
        /// adds into that same object.
        /// </summary>
        private void augment(Map<TopologyNode, Set<IAbstractElement>> map, TopologyNode n, Set<IAbstractElement> preds)
        {
            if (map.ContainsKey(n))
                map[n].AddAll(preds);
            else
                map.Add(n, preds);
        }
        /// <summary>
        /// Renames every key to its primed node and keeps the value sets as they are.
        /// </summary>
        private Map<TopologyNode, Set<IAbstractElement>> getPrimed(Map<TopologyNode, Set<IAbstractElement>> unprimed)
        {
            Map<TopologyNode, Set<IAbstractElement>> primed = new Map<TopologyNode, Set<IAbstractElement>>();
            foreach (TopologyNode n in unprimed.Keys)
                primed.Add(getPrimed(n), unprimed[n]);
            return primed;
        }
        /// <summary>
        /// Priming maps CnjID c to -c-1, so 0 becomes -1 and 2 becomes -3; primed ids are negative,
        /// and applying it twice gives back the original id.
        /// </summary>
        private TopologyNode getPrimed(TopologyNode n)
        {
            return new TopologyNode(n.PrgLoc, n.DisjID, -n.CnjID - 1);
        }

        /// <summary>
        /// Has the void(object) shape of a thread callback; an argument that is not a
        /// ProgramConstraint reaches the typed overload as null.
        /// </summary>
        public void GetVC(Object c)
        {
            GetVC(c as ProgramConstraint);
        }
        /// <summary>
        /// Builds all clauses for one constraint: it snapshots PRESENT and ABSENT, primes the rhs
        /// and enumerates candidate tuples for the positive unknowns. Clauses go out through sendVC
        /// and a final flushVC.
        /// </summary>
        private void GetVC(ProgramConstraint c)
        {
            List<TopologyNode> pos;
            AllPossibleEnumerator<IAbstractElement> posTuples;

            Bijection<UnknownConjunct, UnknownConjunct> rename;
            LIAHeapDom lhs, rhs;
            Expr goodVC;

            List<IAbstractElement> validLhs = new List<IAbstractElement>();
            List<Expr> notLhs = new List<Expr>();
            int num = 0;
            // Null when this constraint has no recorded equivalents, in which case sendVC emits
            // only the original clause.
            List<Map<Expr, Expr>> translations = Duplicates.ContainsKey(c) ? Duplicates[c] : null;

            // Paired with CB.Release at the end; anything thrown in between skips the release and
            // the completion count.
            CB.Acquire();
            
            if (Solver.DebugMode)
                Console.WriteLine("#*#*#*#* Worker {0} STARTED on {1}->{2}", Thread.CurrentThread.GetHashCode(), 
                    c.LhsID, c.RhsID);

            if (Solver.DebugMode) Console.WriteLine("[" + Thread.CurrentThread.GetHashCode() + "] For ProgramConstraint:\n" + c + "\n");

            VC = new HybridSet<Expr>();
            VCAcc = new HybridSet<Expr>();
            // The lock on Solver guards reading its PRESENT and ABSENT; sendVC takes the same lock
            // when it refreshes them.
            lock (Solver)
            {
                PRESENT = new Map<TopologyNode, Set<IAbstractElement>>();
                ABSENT = new Map<TopologyNode, Set<IAbstractElement>>();
                PresentPREDS = Solver.PRESENT;
                AbsentPREDS = Solver.ABSENT;
                lastPulled = 0;
            }
            
            lhs = c.Lhs as LIAHeapDom;
            // Priming gives rhs unknowns distinct identities from lhs unknowns at the same
            // location; rename maps each original unknown to its primed copy for later unpriming.
            rhs = getPrimed(c.Rhs as LIAHeapDom, out rename);
            // u collects the unknowns of lhs, negated, and of rhs; +u lists the positive ones
            // enumerated here and -u the negative ones given to OptimalNegativeSolver.
            U u = new U(lhs).Negate() | new U(rhs);
            pos = (+u).ToList();

            // Built once from the current ABSENT snapshot, so tuples whose predicates become
            // absent after a refresh are filtered later by isStillValid.
            posTuples = getPosTuples(pos, getPossiblePos(pos));

            // With no positive unknowns the single call gets empty lists, so its blockClause is
            // null and nothing can be added to notLhs; a non-empty notLhs therefore means the
            // lists went wrong.
            if (pos.Count == 0)
            {
                if ((goodVC = GetVC(ref notLhs, validLhs, u, pos, lhs, rhs, rename)) != null)
                    sendVC(goodVC, translations, c);

                if (notLhs.Count != 0)
                    throw new Exception("pos was empty.");
            }
            else
            {
                Console.WriteLine("{0} Starting.", Thread.CurrentThread.GetHashCode());

                // Seeds notLhs with, for each positive node, the conjunction of negated variables
                // of its non-TRUE predicates, meaning no predicate is chosen there. getExpr throws
                // if a node has only TRUE predicates.
                notLhs.AddRange(getTrueForPos(pos, rename));

                foreach (List<IAbstractElement> tuple in posTuples)
                {
                    // Skips a tuple when one of its predicates is now in ABSENT after a refresh
                    // during this loop.
                    if (!isStillValid(pos, tuple))
                        continue;

                    // The id packs both constraint ends, for example LhsID 3 and RhsID 7 give 307.
                    debug(100 * c.LhsID + c.RhsID, num, tuple, u, pos, lhs,rhs);

                    if ((goodVC = GetVC(ref notLhs, tuple, u, pos, lhs, rhs, rename)) != null)
                    {
                        sendVC(goodVC, translations, c);
                    }

                    num++;
                }

                // Final clause: at least one node chooses no predicate, or one of the tuples
                // recorded as valid holds.
                if (notLhs.Count != 0)
                    sendVC(getExpr(OR, notLhs), translations, c);
            }

            if (Solver.DebugMode)
            {
                Console.WriteLine("[" + Thread.CurrentThread.GetHashCode() + "] We generated:\n");

                foreach (Expr vc in VCAcc)
                    Console.WriteLine("[" + Thread.CurrentThread.GetHashCode() + "] " + Solver.PredInterp(vc));
            }

            // Sends whatever is left in the batch, even when it is empty.
            flushVC(c);

            if (Solver.DebugMode)
                Console.WriteLine("#*#*#*#* Worker {0} DONE analyzing {1}->{2}", Thread.CurrentThread.GetHashCode(), c.LhsID, c.RhsID);

            CB.Release();

            // With pcMax 10, the tenth completed call sets EndEvent; the trailing carriage return
            // lets the status line overwrite itself.
            Interlocked.Increment(ref pcDispatchedCount);
            Console.Write("\t\t\t\tStatus: {0}/{1}\r", pcDispatchedCount, pcMax);
            if (pcDispatchedCount == pcMax)
                Solver.EndEvent.Set();
        }
        
        
        /// <summary>
        /// Maps primed nodes back to their original unknowns through the bijection's reverse side,
        /// then for each node forms the AND of negated non-TRUE predicate variables from PREDS.
        /// </summary>
        private List<Expr> getTrueForPos(List<TopologyNode> pos, Bijection<UnknownConjunct, UnknownConjunct> bij)
        {
            List<TopologyNode> origPos = pos.ConvertAll(n =>
            {
                foreach (UnknownConjunct u in bij.RevKeys)
                    if (n.Equals(u))
                        return new TopologyNode(bij.LookupRev(u));
                return n;
            });

            List<Expr> D = new List<Expr>();
            List<Expr> TrueCons;

            foreach (TopologyNode n in origPos)
            {
                TrueCons = new List<Expr>();
                foreach (IAbstractElement ae in PREDS[n])
                    if (!AbstractElementUtils.isTrue(ae))
                        TrueCons.Add(
                            ExpressionFactory.GetInstance().GetCompoundExpr(OperatorsFactory.GetInstance().NegOp,
                                Solver.getBoolVar(n, ae)));
                D.Add(getExpr(AND, TrueCons));
            }
            return D;
        }

        /// <summary>
        /// Hands the current batch to the callback and starts a fresh one; VCAcc is left as is.
        /// </summary>
        private void flushVC(ProgramConstraint pc)
        {
            CB.SolutionsCB(VC, pc);
            VC = new HybridSet<Expr>();
        }

        /// <summary>
        /// Sends each substituted copy before the original clause, all tagged with the same
        /// constraint.
        /// </summary>
        private void sendVC(Expr vc, List<Map<Expr, Expr>> translations, ProgramConstraint pc)
        {
            if (translations != null)
            {
                Expr translatedVC;
                foreach (Map<Expr, Expr> translation in translations)
                {
                    translatedVC = ExprGetter.SubstituteExpr(vc, translation);
                    sendVC(translatedVC, pc);
                }
            }
            sendVC(vc, pc);
        }

        /// <summary>
        /// Adds to both sets and forwards the batch once it reaches CHILD_EPOCH clauses. lastPulled
        /// is compared before its increment, so with a PULL_TIMEOUT of 3 the refresh runs on every
        /// fourth call.
        /// </summary>
        private void sendVC(Expr vc, ProgramConstraint pc)
        {
            VC.Add(vc);
            VCAcc.Add(vc);
            if (VC.Count >= MultiThreadedParams.CHILD_EPOCH)
            {
                CB.SolutionsCB(VC, pc);
                VC = new HybridSet<Expr>();
            }
            if (lastPulled++ >= MultiThreadedParams.PULL_TIMEOUT)
            {
                lastPulled = 0;
                lock (Solver)
                {
                    PresentPREDS = Solver.PRESENT;
                    AbsentPREDS = Solver.ABSENT;
                }
            }
        }

        /// <summary>
        /// True when some node maps to an empty predicate set.
        /// </summary>
        private bool hasEmpty(Map<TopologyNode, Set<IAbstractElement>> predMap)
        {
            foreach (TopologyNode n in predMap.Keys)
                if (predMap[n].Count == 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Candidate predicates per positive node are PREDS minus ABSENT; an empty result gets TRUE
        /// so the enumeration still yields tuples. For example, candidates {p,q} at node a and
        /// all-absent at node b give the tuples (p,TRUE) and (q,TRUE).
        /// </summary>
        private Map<TopologyNode, Set<IAbstractElement>> getPossiblePos(List<TopologyNode> pos)
        {
            Map<TopologyNode, Set<IAbstractElement>> posMap = new Map<TopologyNode, Set<IAbstractElement>>();
            foreach (TopologyNode p in pos)
            {
                if (ABSENT.ContainsKey(p))
                    posMap.Add(p, PREDS[p] - ABSENT[p]);
                else
                    posMap.Add(p, PREDS[p]);
                if (posMap[p].Count == 0)
                    posMap[p].Add(Solver.TRUE);
            }
            return posMap;
        }

        /// <summary>
        /// nodes and preds are parallel lists, with preds[i] chosen for nodes[i]; a length mismatch
        /// throws.
        /// </summary>
        private bool isStillValid(List<TopologyNode> nodes, List<IAbstractElement> preds)
        {
            if (nodes.Count != preds.Count)
                throw new Exception("Mismatch");
            for (int i = 0; i < nodes.Count; i++)
                if (ABSENT.ContainsKey(nodes[i]) && ABSENT[nodes[i]].Contains(preds[i]))
                    return false;
            return true;
        }
        /// <summary>
        /// Prints the instantiated implication only in debug mode.
        /// </summary>
        private void debug(LIAHeapDom lhs1, LIAHeapDom rhs1)
        {
            if (Solver.DebugMode)
                Console.WriteLine("Getting optimal negative solutions for:\n" + lhs1 + "\n" + "==>\n" + rhs1);
        }
        /// <summary>
        /// In debug mode, prints the unprimed PRESENT and ABSENT entries (primed nodes have CnjID
        /// below zero) and the tuple that found no solution.
        /// </summary>
        private void debugEmpty(List<TopologyNode> pos, List<IAbstractElement> tuple)
        {
            if (!Solver.DebugMode)
                return;
            Console.WriteLine("DEBUGGING: Sending a NOT because we can't find a solution");
            foreach (TopologyNode node in PRESENT.Keys)
            {
                if (node.CnjID < 0)
                    continue;
                foreach (IAbstractElement ae in PRESENT[node])
                    Console.WriteLine("Node Present: {0}->{1}", node, ae);
            }
            foreach (TopologyNode node in ABSENT.Keys)
            {
                if (node.CnjID < 0)
                    continue;
                foreach (IAbstractElement ae in ABSENT[node])
                    Console.WriteLine("Node Absent: {0}->{1}", node, ae);
            }
            for (int i = 0; i < pos.Count; i++)
                Console.WriteLine("Pos Node {0}->{1}", pos[i], tuple[i]);
        }
        /// <summary>
        /// Prints the current tuple in debug mode and returns immediately otherwise.
        /// </summary>
        private void debug(int pcID, int cID, List<IAbstractElement> tuple, U u, List<TopologyNode> pos, LIAHeapDom lhs,
            LIAHeapDom rhs)
        {
            if (!Solver.DebugMode)
                return;
            Console.WriteLine("Current:" + ListUtils.GenericListToStr(tuple, ", "));
            string[] exprs = {"(_k < _i)", "(_i >= 0)"};
            Set<Expr> interest = new HybridSet<Expr>();
            foreach (string expr in exprs)
                interest.Add(ExpressionParser.GetInstance().Parse(expr));
            bool interesting = tuple.TrueForAll(a => interest.Contains(AbstractElementUtils.extractSingleAtomFromAE(a).ToExpr()));
        }

        /// <summary>
        /// Evaluates one tuple: each positive node gets its chosen predicate, both sides are
        /// instantiated, and blockClause is the AND of the unprimed non-TRUE choices, or null when
        /// all are TRUE. The ref list is the caller's notLhs, to which tuples found valid are
        /// appended. It returns a clause to send, or null when none is needed.
        /// </summary>
        private Expr GetVC(ref List<Expr> validLhs, List<IAbstractElement> tuple, U u, List<TopologyNode> pos,
            LIAHeapDom lhs,
            LIAHeapDom rhs, Bijection<UnknownConjunct, UnknownConjunct> rename)
        {
            Expr blockClause, conseq;
            List<Expr> conSeq = new List<Expr>();

            Map<TopologyNode, Set<IAbstractElement>> allPreds = new Map<TopologyNode, Set<IAbstractElement>>();
            for (int i = 0; i < pos.Count; i++)
                allPreds.Add(pos[i], new HybridSet<IAbstractElement> { tuple[i] });

            Map<TopologyNode, Set<IAbstractElement>> restricted = OptimalSolutions.restrictFordblQuant(allPreds, lhs, rhs);
            LIAHeapDom iLhs = new InstantiateUnknowns(lhs).InstantiateUsing(restricted);
            LIAHeapDom iRhs = new InstantiateUnknowns(rhs).InstantiateUsing(restricted);

            blockClause = GenBC(getUnprimed(allPreds, rename));

            // With no negative unknowns the implication is fully instantiated, so a theorem prover
            // check decides it: failure forbids this choice (false when every choice is TRUE) and
            // success records it as a valid lhs.
            if ((-u).Count == 0)
            {
                /* positive concrete constraint*/
                if (!implies(iLhs, iRhs))
                    return blockClause == null ? EF.GetConstant(false) : EF.GetCompoundExpr(NOT, blockClause);
                else
                {
                    // Recorded so the final disjunction in the caller can allow this tuple.
                    if (blockClause != null)
                        validLhs.Add(blockClause);
                    return null;
                }
            }
            else
            {
                // Negative unknowns remain, so validity depends on how they are filled; the solver
                // is given the same PRESENT and ABSENT snapshots.
                debug(iLhs, iRhs);
                OptimalNegativeSolver negSolver = new OptimalNegativeSolver(PREDS, ABSENT, PRESENT, 4,
                    Solver.DebugMode);

                Set<Map<TopologyNode, Set<IAbstractElement>>> allNegSol =
                    negSolver.GetOptimalNegativeSolutions(-u, iLhs, iRhs);

                gatherStats(allNegSol);

                // No filling of the negative unknowns makes the implication hold, so this tuple is
                // forbidden, or false is sent if it chose only TRUE.
                if (allNegSol.Count == 0)
                {
                    debugEmpty(pos, tuple);
                    return blockClause == null ? EF.GetConstant(false) : EF.GetCompoundExpr(NOT, blockClause);
                }
                else
                {
                    // The tuple has a solution, so it counts as valid for the final disjunction.
                    if (blockClause != null)
                        validLhs.Add(blockClause);

                    // Solutions that fill every negative slot with TRUE give a null clause and are
                    // dropped.
                    foreach (Map<TopologyNode, Set<IAbstractElement>> solution in allNegSol)
                    {
                        if ((conseq = GenBC(getUnprimed(solution, rename))) != null)
                            conSeq.Add(conseq);
                    }
                    
                    // Some solution needs no predicates at all, so the tuple imposes nothing
                    // further.
                    if (conSeq.Count == 0)
                    {
                        return null;
                    }
                    else
                    {
                        // Example: choosing p at node a with solutions {b:q} and {b:r} yields a_p
                        // implies (b_q or b_r).
                        conseq = getExpr(OR, conSeq);
                        if (blockClause != null)
                            return EF.GetCompoundExpr(IMPLIES, blockClause, conseq);
                        else
                            return conseq;
                    }
                }
            }
        }

        /// <summary>
        /// Feeds every optimal negative solution to the shared statistics object.
        /// </summary>
        private void gatherStats(Set<Map<TopologyNode, Set<IAbstractElement>>> T)
        {
            foreach (Map<TopologyNode, Set<IAbstractElement>> allF in T)
            {
                Stats.addOptNeg(allF);
            }
        }

        /// <summary>
        /// Copies each unknown with its location offset mapped by -off-1, the same rule as
        /// getPrimed on nodes, and clones the domain through that bijection.
        /// </summary>
        private LIAHeapDom getPrimed(LIAHeapDom e, out Bijection<UnknownConjunct, UnknownConjunct> bij)
        {
            bij = new Bijection<UnknownConjunct, UnknownConjunct>();

            UnknownConjunct primed;
            foreach (UnknownConjunct cnj in e.Unknowns)
            {
                primed = cnj.GetCopy();
                primed.ConjunctLocationOffset = -cnj.ConjunctLocationOffset - 1;
                bij.Add(cnj, primed);
            }

            return e.Clone(bij) as LIAHeapDom;
        }
        /// <summary>
        /// Returns the input map itself when nothing was primed; otherwise nodes equal to a primed
        /// unknown are renamed back to the original and all other nodes are kept.
        /// </summary>
        private Map<TopologyNode, Set<IAbstractElement>> getUnprimed(Map<TopologyNode, Set<IAbstractElement>> preds, Bijection<UnknownConjunct, UnknownConjunct> bij)
        {
            if (bij.Count == 0) return preds;

            bool found;
            Map<TopologyNode, Set<IAbstractElement>> originals = new Map<TopologyNode, Set<IAbstractElement>>();
            foreach (TopologyNode node in preds.Keys)
            {
                found = false;
                foreach (UnknownConjunct cnj in bij.RevKeys)
                {
                    if (node.Equals(cnj))
                    {
                        found = true;
                        originals.Add(new TopologyNode(bij.LookupRev(cnj)), preds[node]);
                        break;
                    }
                }
                if (!found)
                    originals.Add(node, preds[node]);
            }
            return originals;
        }
        /// <summary>
        /// Arrays follow posNodes order, so each enumerated tuple lines up with pos index by index.
        /// </summary>
        private AllPossibleEnumerator<IAbstractElement> getPosTuples(List<TopologyNode> posNodes,
            Map<TopologyNode, Set<IAbstractElement>> posMap)
        {
            List<IAbstractElement[]> arr = new List<IAbstractElement[]>();
            foreach (TopologyNode node in posNodes)
                arr.Add(posMap[node].ToArray());
            return new AllPossibleEnumerator<IAbstractElement>(arr);
        }
        /// <summary>
        /// Asks the Z3 prover whether l implies r.
        /// </summary>
        private bool implies(LIAHeapDom l, LIAHeapDom r)
        {
            return Z3TheoremProver.GetInstance().CheckImplication(l, r);
        }
        /// <summary>
        /// Conjunction of the variables of all non-TRUE predicates in the map; null when there are
        /// none, which callers treat as no condition.
        /// </summary>
        private Expr GenBC(Map<TopologyNode, Set<IAbstractElement>> map)
        {
            List<Expr> bvars = new List<Expr>();

            foreach (TopologyNode node in map.Keys)
                foreach (IAbstractElement ae in map[node])
                    if (!AbstractElementUtils.isTrue(ae))
                        bvars.Add(Solver.getBoolVar(node, ae));
            if (bvars.Count == 0)
                return null;
            else
                return getExpr(AND, bvars);
        }
        
        /// <summary>
        /// An empty list throws, and a single item is returned without wrapping.
        /// </summary>
        private Expr getExpr(Operator op, List<Expr> bvars)
        {
            if (bvars.Count == 0)
                throw new Exception("Empty set is meaningless here");
            if (bvars.Count == 1)
                return bvars[0];
            else
                return EF.GetCompoundExpr(op, bvars);
        }

        /*-------------------------------------------  Equivalence Classes -------------------------------------------*/
        public void GetEqClassVC(Object c)
        {
            GetEqClassVC(c as EquivalenceClass.EqClassCnstr);
        }
        /// <summary>
        /// Same framing as GetVC: acquire, fresh batches and snapshots, dispatch by class type,
        /// flush with a null constraint, release and count. Types outside the three cases send
        /// nothing but still count, and no status line is printed.
        /// </summary>
        public void GetEqClassVC(EquivalenceClass.EqClassCnstr c)
        {
            CB.Acquire();
            if (Solver.DebugMode)
                Console.WriteLine("#*#*#*#* Worker {0} STARTED on {1}", Thread.CurrentThread.GetHashCode(), c);

            VC = new HybridSet<Expr>();
            VCAcc = new HybridSet<Expr>();

            lock (Solver)
            {
                PRESENT = new Map<TopologyNode, Set<IAbstractElement>>();
                ABSENT = new Map<TopologyNode, Set<IAbstractElement>>();
                PresentPREDS = Solver.PRESENT;
                AbsentPREDS = Solver.ABSENT;
                lastPulled = 0;
            }

            switch (c.Type)
            {
                // Each cast relies on Type matching the runtime class; a mismatch would pass null.
                case EquivalenceClass.EqClassType.INDEX_DISTINCT:
                    GetEqClassVC(c as EquivalenceClass.IndexDistinct);
                    break;
                case EquivalenceClass.EqClassType.GUARD_MINIMAL:
                    GetEqClassVC(c as EquivalenceClass.GuardMinimal);
                    break;
                case EquivalenceClass.EqClassType.SYM_BREAK:
                    GetEqClassVC(c as EquivalenceClass.SymBreak);
                    break;
            }

            if (Solver.DebugMode)
            {
                Console.WriteLine("[" + Thread.CurrentThread.GetHashCode() + "] We generated:\n");

                foreach (var vc in VCAcc)
                    Console.WriteLine("[" + Thread.CurrentThread.GetHashCode() + "] " + Solver.PredInterp(vc));
            }

            flushVC(null);
            
            if (Solver.DebugMode)
                Console.WriteLine("#*#*#*#* Worker {0} DONE analyzing {1}", Thread.CurrentThread.GetHashCode(), c);
            CB.Release();

            Interlocked.Increment(ref pcDispatchedCount);
            if (pcDispatchedCount == pcMax)
                Solver.EndEvent.Set();
        }

        /// <summary>
        /// Makes each cluster exactly-one: for cluster {p,q,r} it sends p implies (not q and not
        /// r), the same for q and r, then p or q or r. A one-member cluster just sends that
        /// variable.
        /// </summary>
        private void GetEqClassVC(EquivalenceClass.IndexDistinct indexEq)
        {
            Expr vc;

            foreach (TopologyNode n in indexEq.Nodes)
            {
                foreach (Set<IAbstractElement> clusters in indexEq.GetClusters(n))
                {
                    var BVars = getBVars(n, clusters);

                    if (clusters.Count > 1)
                        foreach (IAbstractElement ae in clusters)
                        {
                            Set<IAbstractElement> remainder = new HybridSet<IAbstractElement>(clusters);
                            remainder.Remove(ae);

                            Expr antecedent = BVars[ae];
                            Expr consequent = getExpr(AND, remainder.ToList().ConvertAll(a => EF.GetCompoundExpr(NOT, BVars[a])));

                            vc = EF.GetCompoundExpr(IMPLIES, antecedent, consequent);
                            sendVC(vc, null);
                        }

                    vc = getExpr(OR, new List<Expr>(BVars.Values));
                    sendVC(vc, null);
                }
            }
        }

        /// <summary>
        /// Maps each predicate of the cluster to its boolean variable at node n.
        /// </summary>
        private Dictionary<IAbstractElement, Expr> getBVars(TopologyNode n, Set<IAbstractElement> cluster)
        {
            Dictionary<IAbstractElement, Expr> rtrn = new Dictionary<IAbstractElement, Expr>();
            foreach (IAbstractElement ae in cluster)
                rtrn.Add(ae, Solver.getBoolVar(n, ae));
            return rtrn;
        }


        /// <summary>
        /// For each candidate guard predicate ae, asks which fillings of the other nodes let the
        /// other guarded facts imply the guard instantiated with ae, and forbids choosing ae
        /// whenever such a filling is chosen.
        /// </summary>
        private void GetEqClassVC(EquivalenceClass.GuardMinimal guardEq)
        {
            /* do for every predicate in this GF */

            Expr vc;
            Set<Map<TopologyNode, Set<IAbstractElement>>> allNegSol;
            OptimalNegativeSolver negSolver;
            Map<TopologyNode, Set<IAbstractElement>> guardChoice;
            LIAHeapDom Lhs, iRhs;

            // The antecedent meets all other guarded facts into a fresh domain built on DOM.
            LIAHeapDom iLhs = new LIAHeapDom(guardEq.DOM, true);
            foreach (GuardedFact gf in guardEq.OtherGFs)
                iLhs.Meet(gf);

            Lhs = new LIAHeapDom(guardEq.DOM, true);
            Lhs.Meet(new GuardedFact(guardEq.DOM, guardEq.Guard));

            TopologyNode pos = guardEq.GuardNode;
            foreach (IAbstractElement ae in guardEq.GuardPreds)
            {
                guardChoice = new Map<TopologyNode, Set<IAbstractElement>>()
                {
                    {
                        pos, new HybridSet<IAbstractElement>() {ae}
                    }
                };

                // The consequent is the guard alone, instantiated with ae at the guard node.
                iRhs = new InstantiateUnknowns(Lhs).InstantiateUsing(guardChoice);

                // Unlike GetVC, this uses the constructor without the extra numeric argument.
                negSolver = new OptimalNegativeSolver(PREDS, ABSENT, PRESENT, Solver.DebugMode);
                allNegSol = negSolver.GetOptimalNegativeSolutions(guardEq.OtherNodes, iLhs, iRhs);

                gatherStats(allNegSol);

                if (allNegSol.Count != 0)
                    foreach (Map<TopologyNode, Set<IAbstractElement>> Sol in allNegSol)
                        if ((vc = GenBC(Sol)) != null)
                        {
                            vc = EF.GetCompoundExpr(IMPLIES, vc,
                                                    EF.GetCompoundExpr(NOT,
                                                        Solver.getBoolVar(pos, ae)));
                            sendVC(vc, null);
                        }
            }
        }
        private void GetEqClassVC(EquivalenceClass.SymBreak symEq)
        {
            List<Bijection<TopologyNode, TopologyNode>> symmetries = symEq.GetSymmetries()
                .ConvertAll(keepOneSide); // convert bijection between two maps to just one map
        
            // from topology-map symmetries to variable symmetries
                List<Bijection<Variable, Variable>> symmetriesExt
                    = symmetries.ConvertAll(symm => extendSymmetry(symm, symEq.NodePreds));     

            // Gives every predicate variable of a node that node's creed, for the
            // symmetry-breaking generator.
            Dictionary<Variable, UnknownCreed> creed = extendedCreed(symEq.NodePreds, symEq.Creed);


            // The count is checked after the extended symmetries are built, so any exception from
            // extending is thrown first.
            if (symmetries.Count > 1)
                throw new Exception("What do we do with more than one symmetry!");

            // for each symmetry dictionary.
            foreach (Bijection<Variable, Variable> symmetry in symmetriesExt)
            { 
                // The generator is built per symmetry and given the creed before its predicates
                // are read.
                EquivalenceClass.SymBreakPredicates sbp = EquivalenceClass.SymBreakPredicates.getInstance(symmetry);
                sbp.VarCreed = creed;
                foreach (Expr vc in sbp.GetSBPs())
                    sendVC(vc, null);
            }
        }

        /// <summary>
        /// Every node key in map must have an entry in creed, and each variable may appear only
        /// once.
        /// </summary>
        private Dictionary<Variable, UnknownCreed> extendedCreed(Map<TopologyNode, Set<IAbstractElement>> map, Dictionary<TopologyNode, UnknownCreed> creed)
        {
            Dictionary<Variable, UnknownCreed> newCreed = new Dictionary<Variable, UnknownCreed>();
            UnknownCreed pdc;

            foreach (TopologyNode node in map.Keys)
            {
                pdc = creed[node];
                foreach (IAbstractElement ae in map[node])
                    newCreed.Add(Solver.getBoolVar(node, ae) as Variable, pdc);
            }

            return newCreed;
        }
        /// <summary>
        /// Keeps one direction of paired mappings: {a-&gt;b, b-&gt;a} becomes {a-&gt;b}, since for
        /// b the image a is already a key that maps back to b. For {a-&gt;b, c-&gt;a}, a maps to b
        /// rather than c, so it throws.
        /// </summary>
        private Bijection<TopologyNode, TopologyNode> keepOneSide(Bijection<TopologyNode, TopologyNode> dbl)
        {
            Bijection<TopologyNode, TopologyNode> single = new Bijection<TopologyNode, TopologyNode>();
            TopologyNode other;
            foreach (TopologyNode one in dbl.FwdKeys)
            {
                other = dbl.LookupFwd(one);
                if (!single.ContainsFwdKey(other))
                    single.Add(one, other);
                else if(!single.LookupFwd(other).Equals(one))
                    throw new Exception("Not a symmetry.");
            }
            return single;
        }
        /// <summary>
        /// Each node and its image must have equal predicate sets; for a-&gt;b with {p,q}, this
        /// maps variable a_p to b_p and a_q to b_q.
        /// </summary>
        private Bijection<Variable, Variable> extendSymmetry(Bijection<TopologyNode, TopologyNode> symmetry, Map<TopologyNode, Set<IAbstractElement>> preds)
        {
            Bijection<Variable, Variable> extended = new Bijection<Variable, Variable>();
            TopologyNode foundedNode;
            foreach (TopologyNode node in symmetry.FwdKeys)
            {
                foundedNode = symmetry.LookupFwd(node);
                if (!preds[node].Equals(preds[foundedNode]))
                    throw new Exception("Non equal predicate sets. Really what you want to do?");

                foreach (IAbstractElement ae in preds[node])
                    extended.Add(Solver.getBoolVar(node, ae) as Variable,
                        Solver.getBoolVar(foundedNode, ae) as Variable);
            }
            return extended;
        }
    }
}
