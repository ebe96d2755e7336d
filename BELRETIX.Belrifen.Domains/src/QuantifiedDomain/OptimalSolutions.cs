/*
 * Computes sets of optimal solutions for the unknown predicates in an implication lhs => rhs,
 * where each solution maps a topology node to a set of candidate abstract elements.
 * GetOptimalSolutions splits the unknowns into positive and negative nodes, enumerates every
 * choice of one candidate per positive node, and asks OptimalNegativeSolver (or Z3 directly when
 * there are no negative nodes) for the matching negative assignments. Each result is widened by
 * MakeOptimal, and pairs are merged repeatedly until a pass adds nothing new. Merge and isStronger
 * rely on Z3 implication checks between the per-node sets, and TRUE must be set before
 * getPosTuples is asked to add it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class OptimalSolutions
    {
        /// <summary>
        /// Candidate predicates per topology node; positive tuples are drawn from its sets and it
        /// is passed to the negative solver.
        /// </summary>
        Map<TopologyNode, Set<IAbstractElement>> Q;
        OptimalNegativeSolver optNegSolver;
        Dictionary<TopologyNode, Polarity> polMap;
        FixedPointType fp;

        IAbstractElement FALSE;
        IAbstractElement TRUE;

        bool debugMode;

        QStatistics Stats;
        
        public OptimalSolutions(Map<TopologyNode, Set<IAbstractElement>> Q, 
                                Dictionary<TopologyNode, Polarity> polarities,
                                FixedPointType fp, bool debugMode)
        {
            this.Q = Q;
            this.fp = fp;
            this.polMap = polarities;
            // The solver gets Q plus two fresh empty maps; it is reused for every positive tuple
            // enumerated in GetOptimalSolutions.
            optNegSolver = new OptimalNegativeSolver(Q, new Map<TopologyNode, Set<IAbstractElement>>(), new Map<TopologyNode, Set<IAbstractElement>>(), 4, debugMode);
            this.debugMode = debugMode;

            Stats = QStatistics.GetInstance(debugMode);
        }
        
        public Set<Map<TopologyNode, Set<IAbstractElement>>> GetOptimalSolutions(LIAHeapDom lhs, LIAHeapDom rhs, Map<TopologyNode, Set<IAbstractElement>> bound, FixedPointType fpt)
        {
            // TRUE and FALSE are rebuilt on each call; getPosTuples reads TRUE, so these
            // assignments must come before the tuples are enumerated.
            FALSE = AbstractElementUtils.GetFalse().ToAbstractElement(false);
            TRUE = AbstractElementUtils.GetTrue().ToAbstractElement(false);
            
            List<IAbstractElement> tuple = new List<IAbstractElement>();
            List<TopologyNode> orderedPosNodes = new List<TopologyNode>();

            bool converged = false;
            
            Console.WriteLine("Optimal Sols for:\n" + lhs + " [=>] " + rhs);

            // Combines the negated lhs with the rhs; +u is then used as the positive node set and
            // -u as the negative node set throughout this class.
            U u = new U(lhs).Negate() | new U(rhs);
            
            Set<Map<TopologyNode, Set<IAbstractElement>>> optimalNegsForAllPosTuples = new HybridSet<Map<TopologyNode, Set<IAbstractElement>>>();

            orderedPosNodes = (+u).ToList<TopologyNode>();
            // Each positive node may take any of its Q candidates; only under a least fixed point
            // is TRUE offered as one more choice per node.
            var posTuples = getPosTuples(orderedPosNodes, Q.RestrictDomain(orderedPosNodes), fpt == FixedPointType.LFP);
            
            // With no positive nodes the single empty tuple still has to be solved, so it is
            // handled directly here.
            if (orderedPosNodes.Count == 0)
                optimalNegsForAllPosTuples.AddAll(getOptNegsForPosTuple(tuple, orderedPosNodes, u, lhs, rhs));
            foreach (List<IAbstractElement> posTuple in posTuples)
                optimalNegsForAllPosTuples.AddAll(getOptNegsForPosTuple(posTuple, orderedPosNodes, u, lhs, rhs));

            Set<Map<TopologyNode, Set<IAbstractElement>>> mergedOptSols = new HybridSet<Map<TopologyNode, Set<IAbstractElement>>>();
            // Each raw solution is first widened against all raw solutions before the pairwise
            // merging below.
            foreach (Map<TopologyNode, Set<IAbstractElement>> map in optimalNegsForAllPosTuples)
                mergedOptSols.Add(MakeOptimal(u, map, optimalNegsForAllPosTuples));
            
            // attempt merging all maps
            
            do
            {
                // Pairs are taken from a snapshot, so maps added during this pass are only paired
                // on the next pass.
                Set<Map<TopologyNode, Set<IAbstractElement>>[]> allPairs = getAllPairs(mergedOptSols);
                converged = false;
                foreach (Map<TopologyNode, Set<IAbstractElement>>[] pair in allPairs)
                {
                    // A null result means the union of the two maps does not cover every positive
                    // combination with some raw solution, so the pair is skipped.
                    Map<TopologyNode, Set<IAbstractElement>> s = Merge(pair[0], pair[1], optimalNegsForAllPosTuples, u);
                    if (s == null)
                        continue;

                    // The merged map is added only when no existing map r is stronger than s, that
                    // is, r's positive sets imply s's and s's negative sets imply r's. The flag
                    // ORs AddBool's result, so the do-loop repeats while a pass added a map.
                    if (!mergedOptSols.Exists(delegate(Map<TopologyNode, Set<IAbstractElement>> r) { return isStronger(u, r, s); }))
                        converged |= mergedOptSols.AddBool(MakeOptimal(u, s, optimalNegsForAllPosTuples));
                }
            } while (converged);
            
            return mergedOptSols;
        }

        /// <summary>
        /// tuple[i] is the chosen candidate for orderedPos[i], so both lists must be aligned by
        /// index and tuple must be at least as long as orderedPos. The result is empty when no
        /// solution exists for this tuple.
        /// </summary>
        Set<Map<TopologyNode, Set<IAbstractElement>>> getOptNegsForPosTuple(List<IAbstractElement> tuple, List<TopologyNode> orderedPos, U u, LIAHeapDom lhs, LIAHeapDom rhs)
        {
            Set<Map<TopologyNode, Set<IAbstractElement>>> optimalNegs, ret;
            
            Map<TopologyNode, Set<IAbstractElement>> posMapInst = new Map<TopologyNode, Set<IAbstractElement>>();
            ret = new HybridSet<Map<TopologyNode, Set<IAbstractElement>>>();
            for (int i = 0; i < orderedPos.Count; i++)
            {
                posMapInst.Add(orderedPos[i], new HybridSet<IAbstractElement>() { tuple[i] });
            }
            
            // Only the instantiation uses the added bound-variable constraints; the maps returned
            // below hold just the singleton positive choices.
            Map<TopologyNode, Set<IAbstractElement>> qInst = restrictFordblQuant(posMapInst, lhs, rhs);
            LIAHeapDom instLhs = new InstantiateUnknowns(lhs).InstantiateUsing(qInst);
            LIAHeapDom instRhs = new InstantiateUnknowns(rhs).InstantiateUsing(qInst);
            
            if ((-u).Count != 0)
            {
                // Each negative solution is joined with the fixed positive assignment so every
                // returned map covers both kinds of node.
                optimalNegs = optNegSolver.GetOptimalNegativeSolutions((-u), instLhs, instRhs);

                gatherStats(optimalNegs);

                foreach (Map<TopologyNode, Set<IAbstractElement>> optNeg in optimalNegs)
                    ret.Add(optNeg | posMapInst);
            }
            else if (timedCheckImplication(instLhs, instRhs))
            {
                ret.Add(posMapInst);
            }
            
            return ret;
        }

        private void gatherStats(Set<Map<TopologyNode, Set<IAbstractElement>>> T)
        {
            foreach (Map<TopologyNode, Set<IAbstractElement>> opts in T)
                Stats.addOptNeg(opts);
        }

        /// <summary>
        /// Same Z3 check as timedCheckImplication, without timing or statistics.
        /// </summary>
        bool implies(LIAHeapDom l, LIAHeapDom r)
        {
            return Z3TheoremProver.GetInstance().CheckImplication(l, r);
        }

        bool timedCheckImplication(LIAHeapDom lhs1, LIAHeapDom rhs1)
        {
            var token = "ImplyCheck-OptSol";

            // The named stopwatch token brackets only the Z3 call, so the elapsed time reported to
            // QStatistics covers the prover query alone.
            GlobalStopwatch.Start(token);
            bool ret = Z3TheoremProver.GetInstance().CheckImplication(lhs1, rhs1);
            GlobalStopwatch.Stop(token);

            QStatistics.GetInstance(debugMode).queryStats(lhs1, rhs1, ret, GlobalStopwatch.ElapsedMilliseconds(token));

            return ret;
        }

        /// <summary>
        /// r is stronger than s when, on positive nodes, r's sets imply s's, and on negative nodes
        /// s's sets imply r's; the two node sets are checked in opposite directions.
        /// </summary>
        bool isStronger(U u, Map<TopologyNode, Set<IAbstractElement>> r, Map<TopologyNode, Set<IAbstractElement>> s)
        {
            return isStronger(+u, r, s) && isStronger(-u, s, r);
        }

        bool isStronger(Set<TopologyNode> nodes, Map<TopologyNode, Set<IAbstractElement>> r, Map<TopologyNode, Set<IAbstractElement>> s)
        {
            // Each node's set is turned into one element by constructCDomElem and checked with Z3;
            // both maps must contain every node in nodes or the indexer lookup fails.
            return nodes.TrueForAll(delegate(TopologyNode n)
            {
                var R = AbstractElementUtils.constructCDomElem((r[n]).ToList<IAbstractElement>());
                var S = AbstractElementUtils.constructCDomElem((s[n]).ToList<IAbstractElement>());
                return Z3TheoremProver.GetInstance().CheckImplication(R, S);
            });
        }

        /// <summary>
        /// Unions the two maps node by node, then keeps the union only if every tuple of single
        /// positive predicates drawn from it is exactly the positive part of some map in MAPS whose
        /// negative sets are implied by the union's. Example: positives {p1} and {p2} on one node
        /// need raw maps with {p1} and with {p2} there.
        /// </summary>
        Map<TopologyNode, Set<IAbstractElement>> Merge(Map<TopologyNode, Set<IAbstractElement>> map1, Map<TopologyNode, Set<IAbstractElement>> map2, Set<Map<TopologyNode, Set<IAbstractElement>>> MAPS, U u)
        {
            Map<TopologyNode, Set<IAbstractElement>> map = new Map<TopologyNode, Set<IAbstractElement>>();
            // Both maps must have identical key sets; otherwise getSameMapKeys throws.
            Dictionary<TopologyNode, Set<IAbstractElement>>.KeyCollection k = getSameMapKeys(map1.Keys,  map2.Keys);
            foreach (TopologyNode key in k)
                map.Add(key, map1[key] | map2[key]);
            Set<Map<TopologyNode, Set<IAbstractElement>>> negMaps = MAPS.FindAll(delegate(Map<TopologyNode, Set<IAbstractElement>> s) { return isStronger(-u, map, s); });
            List<TopologyNode> pNodes = (+u).ToList();
            // TRUE is not added here, since the tuples must match positive sets that already exist
            // in the maps.
            AllPossibleEnumerator<IAbstractElement> posTuples = getPosTuples(pNodes, map.RestrictDomain(pNodes), false);
            foreach (List<IAbstractElement> pPreds in posTuples)
                if (!somePositiveMatch(negMaps, pNodes, pPreds))
                    return null;
            return map;
        }

        bool somePositiveMatch(Set<Map<TopologyNode, Set<IAbstractElement>>> T, List<TopologyNode> pNodes, List<IAbstractElement> pPreds)
        {
            // Each predicate becomes a singleton set so it can be compared by set equality with a
            // map's entry for the same node.
            List<Set<IAbstractElement>> pPredsSets = new List<Set<IAbstractElement>>();
            foreach (IAbstractElement pP in pPreds)
                pPredsSets.Add(new HybridSet<IAbstractElement>() { pP });
                return T.Exists(delegate(Map<TopologyNode, Set<IAbstractElement>> map)
                {
                    // A map matches only if, at every position i, its set for pNodes[i] equals
                    // {pPreds[i]}; a set with extra members does not match.
                    for (int i = 0; i < pPredsSets.Count; i++)
                        if (!pPredsSets[i].Equals(map[pNodes[i]]))
                            return false;
                    return true;
                });
        }
            
        /// <summary>
        /// Returns key1 unchanged after checking that both collections hold the same keys; equal
        /// counts plus containment of each key in key2 is enough.
        /// </summary>
        Dictionary<TopologyNode, Set<IAbstractElement>>.KeyCollection getSameMapKeys(Dictionary<TopologyNode, Set<IAbstractElement>>.KeyCollection key1, Dictionary<TopologyNode, Set<IAbstractElement>>.KeyCollection key2)
        {
            if (key1.Count != key2.Count)
                throw new Exception("Key Collections differ");

            foreach (TopologyNode k in key1)
                if (!key2.Contains(k))
                    throw new Exception("Key Collections differ");

            return key1;
        }

        /// <summary>
        /// Every ordered pair of distinct maps is produced, each as a two-element ListSet, and then
        /// converted to arrays so callers can read pair[0] and pair[1].
        /// </summary>
        Set<Map<TopologyNode, Set<IAbstractElement>>[]> getAllPairs(Set<Map<TopologyNode, Set<IAbstractElement>>> R)
        {
            ListSet pairs = new ListSet();
            foreach (Map<TopologyNode, Set<IAbstractElement>> r in R)
            {
                foreach (Map<TopologyNode, Set<IAbstractElement>> r1 in R)
                {
                    if (!r.Equals(r1))
                        pairs.Add(new ListSet() { r, r1 });
                }
            }

            Set<Map<TopologyNode, Set<IAbstractElement>>[]> allReducedPairs = new HybridSet<Map<TopologyNode, Set<IAbstractElement>>[]>();
            foreach (ListSet p in pairs)
                allReducedPairs.Add(p.ToList<Map<TopologyNode, Set<IAbstractElement>>>().ToArray<Map<TopologyNode, Set<IAbstractElement>>>());

            return allReducedPairs;
        }

        /// <summary>
        /// Greedily grows s: each map whose negative sets are implied by s's is merged in turn, and
        /// a successful merge becomes the base for the next attempt, so the outcome depends on the
        /// order negMaps is iterated.
        /// </summary>
        Map<TopologyNode, Set<IAbstractElement>> MakeOptimal(U u, Map<TopologyNode, Set<IAbstractElement>> s, Set<Map<TopologyNode, Set<IAbstractElement>>> S)
        {
            Set<Map<TopologyNode, Set<IAbstractElement>>> negMaps = S.FindAll(delegate(Map<TopologyNode, Set<IAbstractElement>> s1) { return isStronger(-u, s, s1); });
            
            // A copy is made so the map passed in is not replaced in place.
            Map<TopologyNode, Set<IAbstractElement>> map = new Map<TopologyNode, Set<IAbstractElement>>(s);
            Map<TopologyNode, Set<IAbstractElement>> merged;
            foreach (Map<TopologyNode, Set<IAbstractElement>> negMap in negMaps)
                if ((merged = Merge(map, negMap, S, u)) != null)
                    map = merged;
            
            return map;
        }
        
        /// <summary>
        /// Builds one option array per node, in posNodes order, and lets AllPossibleEnumerator
        /// produce their cartesian product. Example: two nodes with two candidates each give four
        /// tuples, or nine when TRUE is added.
        /// </summary>
        AllPossibleEnumerator<IAbstractElement> getPosTuples(List<TopologyNode> posNodes, Map<TopologyNode, Set<IAbstractElement>> posMap, bool instantiateTRUE)
        {
            List<IAbstractElement[]> allPos = new List<IAbstractElement[]>();

            foreach (TopologyNode n in posNodes)
            {
                var preds = new List<IAbstractElement>(posMap[n]);
                
                if (instantiateTRUE)
                    preds.Add(TRUE);

                allPos.Add(preds.ToArray());
            }

            return new AllPossibleEnumerator<IAbstractElement>(allPos);
        }

        /// <summary>
        /// For each quantified fact of lhs or rhs with more than one bound variable that mentions a
        /// mapped unknown, adds ordering constraints between consecutive bound variables to that
        /// unknown's predicate set. Sets are cloned first so additions go to the returned map.
        /// </summary>
        public static Map<TopologyNode, Set<IAbstractElement>> restrictFordblQuant(Map<TopologyNode, Set<IAbstractElement>> posMap, LIAHeapDom lhs, LIAHeapDom rhs)
        {
            var doubleQuant = new List<QuantifiedFact>();
            ExpressionFactory EF = ExpressionFactory.GetInstance();
            OperatorsFactory OF = OperatorsFactory.GetInstance();
            doubleQuant.AddRange(lhs.AllFacts.Quantified);
            doubleQuant.AddRange(rhs.AllFacts.Quantified);

            List<IAbstractElement> boundVarExprs;
            List<TopologyNode> mappedNodes = new List<TopologyNode>(posMap.Keys);
            List<UnknownConjunct> ucs;

            Map<TopologyNode, Set<IAbstractElement>> posMapClone = new Map<TopologyNode, Set<IAbstractElement>>();
            foreach (TopologyNode k in posMap.Keys)
                posMapClone.Add(k, posMap[k].Clone() as Set<IAbstractElement>);

            foreach (QuantifiedFact quant in doubleQuant)
            {
                // hasMappedUnknown also fills ucs with the fact's unknowns that appear among the
                // mapped nodes.
                if (quant.K.Count > 1 && quant.Unknowns.Count > 0 && hasMappedUnknown(quant.Unknowns, mappedNodes, out ucs))
                {
                    List<Types> kTypes = quant.K.ConvertAll<Types>(SymbolTable.GetInstance().extractType);
                    // All bound variables must share one type, which selects the ordering operator
                    // below.
                    Types commonType = kTypes[0];
                    for (int i = 1; i < kTypes.Count; i++)
                        if (kTypes[i] != commonType)
                            throw new Exception("Type checking failed.");

                    boundVarExprs = new List<IAbstractElement>();
                    // Only consecutive pairs are constrained: for k1, k2, k3 of type Int this
                    // yields k1 < k2 and k2 < k3; for IntArray, StepReachOp is used instead.
                    for (int i = 0; i < quant.K.Count - 1; i++)
                        if (commonType == Types.Int)
                            boundVarExprs.Add(new GDCandUFSAtomicElement(EF.GetCompoundExpr(OF.LessThanOp, quant.K[i], quant.K[i + 1])).ToAbstractElement(false));
                        else if (commonType == Types.IntArray)
                            boundVarExprs.Add(new GDCandUFSAtomicElement(EF.GetCompoundExpr(OF.StepReachOp, quant.K[i], quant.K[i + 1])).ToAbstractElement(false));
                        else throw new Exception("Unexpected bound variables.");

                    foreach (UnknownConjunct uc in ucs)
                    {
                        // A new TopologyNode is built from the conjunct and used as a key, so the
                        // lookup depends on TopologyNode equality matching the keys in posMap.
                        TopologyNode n = new TopologyNode(uc);
                        var E = new HybridSet<Variable>();
                        foreach (var x in posMapClone[n])
                        {
                            E.AddAll(AbstractElementUtils.extractSingleAtomFromAE(x).GetVariables());
                        }
                        
                        foreach (var boundVarExpr in boundVarExprs)
                        {
                            Set<Variable> T = new HybridSet<Variable>();
                            T.AddAll(AbstractElementUtils.extractSingleAtomFromAE(boundVarExpr).GetVariables());

                            // A constraint is added when it mentions a variable absent from the
                            // node's current predicates. Example: predicates over k1 only and
                            // constraint k1 < k2 give T - E = {k2}, so it is added.
                            if ((T - E).Count > 0)
                                posMapClone[n].Add(boundVarExpr);
                        }
                    }
                }
            }

            return posMapClone;
        }

        /// <summary>
        /// True when every name, after the prefix shared by all names, parses as an integer.
        /// Example: k1 and k2 share k, leaving 1 and 2, so true; two names k and k leave empty
        /// strings, so false.
        /// </summary>
        static bool indicatesSameDomain(List<Variable> quantifiers)
        {
            int commonPrefixLen = getCommonPrefixLen(quantifiers.ConvertAll<string>(delegate(Variable v) { return v.Name; }));
            return quantifiers.TrueForAll(delegate(Variable v)
            {
                int i;
                return int.TryParse(v.Name.Substring(commonPrefixLen), out i);
            });
        }

        static int getCommonPrefixLen(List<string> varNames)
        {
            // The first name bounds the prefix length; an empty list makes varNames[0] throw.
            int len = varNames[0].Length;
            for (int i = 0; i < len; i++)
                if (varNames.Exists(delegate(string var2) { return var2.Length <= i || (!var2[i].Equals(varNames[0][i])); }))
                    return i;

            return len;
        }

        /// <summary>
        /// Collects each unknown of the fact whose node is among the mapped nodes, so ucs is always
        /// assigned, even when the result is false.
        /// </summary>
        static bool hasMappedUnknown(List<UnknownConjunct> qfUC, List<TopologyNode> mapped, out List<UnknownConjunct> ucs)
        {
            ucs = new List<UnknownConjunct>();
            foreach (UnknownConjunct uc in qfUC)
                if (mapped.Contains(new TopologyNode(uc)))
                    ucs.Add(uc);

            return ucs.Count > 0;
        }
    }
}
