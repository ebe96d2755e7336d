/*
 * Searches, for each node in a given set, for subsets of that node's candidate predicates which,
 * once substituted for the unknowns of two LIAHeapDom formulas, make the left imply the right
 * under Z3. GetOptimalNegativeSolutions filters the candidates through the white and black lists,
 * enumerates per-node subsets with SetSubsets, and builds one node-to-predicates map per subset
 * with combine. It instantiates both sides from that map and keeps the map if the implication
 * holds. Kept maps go through updateMap, which uses compare and implies so that no stored map is
 * pointwise implied by a different candidate.
 */
using Microsoft.Z3;
using BELRETIX.Belrifen.ProgramDS;
using static BELRETIX.Belrifen.ProgramDS.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain {

    public class OptimalNegativeSolver {

        /// <summary>
        /// Candidate predicates per node; getPredicates looks up every node it is given here.
        /// </summary>
        Map<TopologyNode, Set<IAbstractElement>> Q;
        /// <summary>
        /// Predicates forced onto a node: they are removed from the enumerated candidates and then
        /// joined back into every map built for that node.
        /// </summary>
        Map<TopologyNode, Set<IAbstractElement>> WhiteList;
        /// <summary>
        /// Predicates removed from a node's candidates, so no map built for that node includes
        /// them.
        /// </summary>
        Map<TopologyNode, Set<IAbstractElement>> BlackList;
        /// <summary>
        /// Passed unchanged to SetSubsets; the shorter constructors pass -1.
        /// </summary>
        int CardinalityBound;
        bool debugMode;

        public OptimalNegativeSolver(Map<TopologyNode, Set<IAbstractElement>> Q, bool debug) : this(Q, new Map<TopologyNode, Set<IAbstractElement>>(), new Map<TopologyNode, Set<IAbstractElement>>(), debug) { }
        /// <summary>
        /// The second map argument is the black list and the third is the white list, which is the
        /// reverse of the field order.
        /// </summary>
        public OptimalNegativeSolver(Map<TopologyNode, Set<IAbstractElement>> Q, Map<TopologyNode, Set<IAbstractElement>> black, Map<TopologyNode, Set<IAbstractElement>> white, bool debug) : this(Q, black, white, -1, debug) { }
        public OptimalNegativeSolver(Map<TopologyNode, Set<IAbstractElement>> Q, Map<TopologyNode, Set<IAbstractElement>> black, Map<TopologyNode, Set<IAbstractElement>> white, int cardinalityBound, bool debug) {
            this.Q = Q;
            WhiteList = white;
            BlackList = black;
            CardinalityBound = cardinalityBound;
            this.debugMode = debug;
        }

        public Set<Map<TopologyNode, Set<IAbstractElement>>> GetOptimalNegativeSolutions(Set<TopologyNode> neg, LIAHeapDom lhs, LIAHeapDom rhs) {
            // One-element set holding the domain's top element, used in place of an empty subset
            // so that every node in a map gets a non-empty set.
            Set<IAbstractElement> True = new HybridSet<IAbstractElement>();
            True.Add(lhs.DOM.GetTop());
            Set<Map<TopologyNode, Set<IAbstractElement>>> optNeg = new HybridSet<Map<TopologyNode, Set<IAbstractElement>>>();
            if (neg.Count == 0)
                return optNeg;
            List<TopologyNode> nodeSets; List<List<IAbstractElement>> predSets;
            // nodeSets[i] and predSets[i] describe the same node, and combine relies on each
            // lattice element using that same index order.
            split(getPredicates(neg), out nodeSets, out predSets);
            InstantiateUnknowns lhsInstantiator = new InstantiateUnknowns(lhs), rhsInstantiator = new InstantiateUnknowns(rhs);
            SetSubsets<IAbstractElement> lattice = new SetSubsets<IAbstractElement>(predSets, CardinalityBound);
            // Each opt holds one predicate subset per node, in the same order as nodeSets.
            foreach (List<Set<IAbstractElement>> opt in lattice) {
                var check = combine(nodeSets, opt, True);
                var lhs1 = lhsInstantiator.InstantiateUsing(check);
                var rhs1 = rhsInstantiator.InstantiateUsing(check);
                try
                {
                    // Only a true result records the map. A false result leaves both the result
                    // set and the lattice unchanged.
                    bool res = timedCheckImplication(lhs1, rhs1);
                    if (res)
                    {
                        optNeg = updateMap(check, optNeg);
                        // After a success, the lattice is told to blacklist supersets of the
                        // subset just accepted.
                        lattice.BlackListSuperSets();
                    }
                }
                catch (TheoremProverFailure e)
                {
                    Console.WriteLine("Failed: " + e.Message);
                    // A prover failure is handled like a success for the lattice, but nothing is
                    // added to the result.
                    lattice.BlackListSuperSets();
                }
            }
            return optNeg;
        }

        /// <summary>
        /// Returns true only when opt has exactly as many entries as the fixed list of parsed
        /// expression strings and each entry equals the set at the same index.
        /// </summary>
        private bool isInteresting(List<Set<IAbstractElement>> opt)
        {
            var parser = ExpressionParser.GetInstance();
            string[][] lists = new string[][]
            {
                new []{"(_n > 0)"}
            };
            List<Set<IAbstractElement>> expected = new List<Set<IAbstractElement>>();
            foreach (string[] list in lists) {
                Set<IAbstractElement> toAdd = new HybridSet<IAbstractElement>();
                foreach (string str in list) {
                    toAdd.Add(AbstractElementUtils.sanitizeArrays(new GDCandUFSAtomicElement(parser.Parse(str)).ToAbstractElement(false)));
                }

                expected.Add(toAdd);
            }

            if (opt.Count != expected.Count)
                return false;

            for (int i = 0; i < expected.Count; i++) {
                if (!expected[i].Equals(opt[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Times the implication query under a fixed stopwatch tag and reports both formulas, the
        /// answer and the elapsed milliseconds to QStatistics.
        /// </summary>
        private bool timedCheckImplication(LIAHeapDom lhs1, LIAHeapDom rhs1) {
            var tag = "ImplyCheck-OptNeg";
            GlobalStopwatch.Start(tag);
            bool res = Z3TheoremProver.GetInstance().CheckImplication(lhs1, rhs1);
            GlobalStopwatch.Stop(tag);
            QStatistics.GetInstance(debugMode).queryStats(lhs1, rhs1, res, GlobalStopwatch.ElapsedMilliseconds(tag));
            return res;
        }

        private Map<TopologyNode, Set<IAbstractElement>> getPredicates(Set<TopologyNode> neg)
        {
            Map<TopologyNode, Set<IAbstractElement>> predsPerNode = new Map<TopologyNode, Set<IAbstractElement>>();
            foreach (var n in neg) {
                var preds = Q[n];
                // White-listed predicates are removed here because combine adds them back to every
                // map, so enumerating them would only repeat work.
                if (WhiteList.ContainsKey(n))
                    preds = preds - WhiteList[n];
                if (BlackList.ContainsKey(n))
                    preds = preds - BlackList[n];
                predsPerNode.Add(n, preds);
            }
            return predsPerNode;
        }

        private Set<Map<TopologyNode, Set<IAbstractElement>>> updateMap(Map<TopologyNode, Set<IAbstractElement>> newMap, Set<Map<TopologyNode, Set<IAbstractElement>>> optNeg) {
            Set<Map<TopologyNode, Set<IAbstractElement>>> newOpt = new HybridSet<Map<TopologyNode, Set<IAbstractElement>>>();
            var toAdd = true;
            foreach (var Y in optNeg) {
                // compare(newMap, Y) returns 1 when newMap implies Y, 2 when Y implies newMap, 3
                // when both hold and 0 when neither does. In cases 1 and 3, newMap is dropped and
                // Y is kept. In case 2, Y is dropped and newMap stays a candidate.
                switch (compare(newMap, Y)) {
                    case 1:
                        toAdd = false;
                        newOpt.Add(Y);
                        break;
                    case 2:
                        // Throws if newMap would replace one stored map after already being
                        // implied by another.
                        if(!toAdd)
                            throw new Exception("");
                        break;
                    case 0:
                        newOpt.Add(Y);
                        break;
                    case 3:
                        toAdd = false;
                        newOpt.Add(Y);
                        break;
                    default:
                        throw new Exception("Unreachable");
                }
            }
            if (toAdd)
                newOpt.Add(newMap);
            return newOpt;
        }

        /// <summary>
        /// Both maps are indexed by every key of the other, so they must share a key set, as maps
        /// built by combine from the same nodeSets do.
        /// </summary>
        private uint compare(Map<TopologyNode, Set<IAbstractElement>> A, Map<TopologyNode, Set<IAbstractElement>> B) {
            var aMorePrecise = true;
            var bMorePrecise = true;
            foreach (var key in A.Keys) {
                aMorePrecise &= implies(A[key], B[key]);
            }

            foreach (var key in B.Keys) {
                bMorePrecise &= implies(B[key], A[key]);
            }

            // Encodes the two results as bit 0 and bit 1: for example, A-implies-B true and
            // B-implies-A false gives 1 | 0 = 1, and both true give 1 | 2 = 3.
            return (uint)((aMorePrecise ? 1 : 0) | ((bMorePrecise ? 1 : 0) << 1));
        }

        /// <summary>
        /// Each set is treated as a conjunction through constructCDomElem. This query skips the
        /// stopwatch and QStatistics.
        /// </summary>
        private bool implies(Set<IAbstractElement> x, Set<IAbstractElement> y) {
            return Z3TheoremProver.GetInstance().CheckImplication(AbstractElementUtils.constructCDomElem(x.ToList()), AbstractElementUtils.constructCDomElem(y.ToList()));
        }

        private Map<TopologyNode, Set<IAbstractElement>> combine(List<TopologyNode> nodeSets, List<Set<IAbstractElement>> opt, Set<IAbstractElement> trueSet)
        {
            var check = new Map<TopologyNode, Set<IAbstractElement>>();
            for (var i = 0; i < nodeSets.Count; i++) {
                // For example, an empty opt[i] on a node whose white list is {w} yields {w}
                // together with the top element, while a non-white-listed node with opt[i] = {p}
                // gets exactly {p}.
                if(!WhiteList.ContainsKey(nodeSets[i])) check.Add(nodeSets[i], opt[i].Count != 0 ? opt[i] : trueSet);
                else check.Add(nodeSets[i], WhiteList[nodeSets[i]] | (opt[i].Count != 0 ? opt[i] : trueSet));
            }

            return check;
        }

        /// <summary>
        /// The list order follows map.Keys, and that order is the node order used by both the
        /// lattice and combine.
        /// </summary>
        private void split(Map<TopologyNode, Set<IAbstractElement>> map, out List<TopologyNode> nodeSets, out List<List<IAbstractElement>> predSets)
        {
            nodeSets = new List<TopologyNode>();
            predSets = new List<List<IAbstractElement>>();
            foreach (var node in map.Keys) {
                nodeSets.Add(node);
                predSets.Add(map[node].ToList());
            }
        }
    }
}
