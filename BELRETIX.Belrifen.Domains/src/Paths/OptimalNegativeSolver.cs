using BELRETIX.Belrifen.ProgramDS;
using static BELRETIX.Belrifen.ProgramDS.Utils;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;
using System.Collections.Generic;
using System;
using System.Linq;

namespace BELRETIX.Belrifen.Domains.Paths
{
    public class OptimalNegativeSolver
    {
        // The entire search space of valid instantiations. 
        private Map<Unknown, Set<Fact>> Q;
        
        // The system forces the specific instantiations.
        Map<Unknown, Set<Fact>> WhiteList;
        
        // The system avoids the specific instantiations.
        Map<Unknown, Set<Fact>> BlackList;

        // Bound on the cardinality of the subsets searched.
        int CardinalityBound;

        // Debug mode.
        private bool debugMode;

        public OptimalNegativeSolver(Map<Unknown, Set<Fact>> Q, bool debug)
            : this(Q,new Map<Unknown,Set<Fact>>(), new Map<Unknown,Set<Fact>>(), debug)
        {            
        }

        public OptimalNegativeSolver(Map<Unknown, Set<Fact>> Q,
            Map<Unknown,Set<Fact>> black,
            Map<Unknown,Set<Fact>> white, bool debug) : this(Q,black,white,-1, debug) { }
        
        public OptimalNegativeSolver(Map<Unknown, Set<Fact>> Q,
            Map<Unknown,Set<Fact>> black,
            Map<Unknown,Set<Fact>> white,
            int cardinalityBound, bool debug) 
        {
            this.Q = Q;
            this.WhiteList = white;
            this.BlackList = black;
            this.CardinalityBound = cardinalityBound;
            this.debugMode = debug;
        }

        /// <summary>
        /// Get the set of optimal negative solutions for the given expressions.
        /// </summary>
        /// <param name="erasedNeg"></param>
        /// <param name="origNegs"></param>
        /// <param name="posMapUsed"></param>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public Set<Map<Unknown, Set<Fact>>> GetOptimalNegativeSolutions(List<Unknown> erasedNeg,
            Set<Unknown> origNegs, Map<Unknown, Set<Fact>> posMapUsed,             
            ConjunctiveFact lhs, ConjunctiveFact rhs)            
        {
            // An empty erasedNeg gives an empty result set, not a set holding one empty map, so
            // callers see "no solutions" rather than "trivially solved".
            Set<Map<Unknown, Set<Fact>>> minPredMap = new HybridSet<Map<Unknown, Set<Fact>>>();
            if (erasedNeg.Count == 0) return minPredMap;

            // Get the relevant unknowns.
            Set<Unknown> negs = getRelevantUnknowns(erasedNeg, lhs, rhs);

            // Get the predicates of the given negs.
            List<Unknown> predNodes;
            List<Set<Fact>> predSets;
            // Negative unknowns must all be relational. An expression unknown among them makes
            // split throw.
            split(getPredicates(negs), out predNodes, out predSets);

            // Add already added unknowns
            var lhsNew = addPosAlreadyAdded(lhs, negs, posMapUsed);
            var rhsNew = addPosAlreadyAdded(rhs, negs, posMapUsed);
            
            // The instantiators are built once and reused for every combination. Each candidate is
            // applied to the same pre-substituted lhs and rhs.
            var lhsInstantiator = new InstantiateUnknowns(lhsNew);
            var rhsInstantiator = new InstantiateUnknowns(rhsNew);

            // Create SubSetEnumerator
            var subsetEnumerator = new SetSubsets<Fact>(getListList(predSets), CardinalityBound);
            // Built once and shared by every candidate map that combine produces.
            var trueFact = new HybridSet<Fact>() { 
                Fact.GetFact(new GDCandUFSElement(AbstractElementUtils.GetTrue() as GDCandUFSAtomicElement))
            };

            // Each item picks one subset of candidate facts per predicate unknown, in the same
            // order as predNodes, with each subset holding at most CardinalityBound facts.
            foreach (List<Set<Fact>> predExpr in subsetEnumerator)            
            { 
                // Combine predicate solutions and convert to optNeg format.
                Map<Unknown,Set<Fact>> optNeg = combine(predNodes, predExpr, trueFact);

                // Instantiate the LHS and RHS.
                ConjunctiveFact l, r;
                Map<Unknown,Set<Fact>> junk;

                // The third output of Instantiate is not used here.
                l = lhsInstantiator.Instantiate(optNeg, origNegs, out junk);
                r = rhsInstantiator.Instantiate(optNeg, origNegs, out junk);

            try
            {
                //time check implication.                
                bool succ = timedCheckImplication(l, r);
                if (succ)
                {
                    minPredMap = updateMap(optNeg, minPredMap);                        
                    // Once a combination makes the implication hold, every superset of it would
                    // only add facts. Skipping those supersets means only minimal combinations are
                    // tried and recorded.
                    subsetEnumerator.BlackListSuperSets();
                }
             }
             catch (TheoremProverFailure e) 
             {
                // The theorem prover failed. Continue with the loop.
                Console.WriteLine("Failed: " + e.Message); 
                // A combination the prover cannot decide is treated like a success for pruning:
                // its supersets are skipped too, but nothing is added to the result.
                subsetEnumerator.BlackListSuperSets();
                continue;
             }
            }

            return minPredMap;
        }

        private ConjunctiveFact addPosAlreadyAdded(ConjunctiveFact fact, Set<Unknown> negs, 
            Map<Unknown,Set<Fact>> posMapUsed)
        {
            Map<Unknown, Set<Fact>> existing = new Map<Unknown, Set<Fact>>();
            foreach (var uu in posMapUsed.Keys)
            {
                // posMapUsed keys may be versioned, while negs holds erased unknowns. When several
                // versions erase to the same unknown, only the first one met is used.
                var u = uu.Erased();
                if (negs.Contains(u) && !existing.ContainsKey(u))
                {
                    existing.Add(u, eraseVersions(posMapUsed[uu]));
                }
            }

            // Positive solutions already chosen are substituted up front. The search then only
            // varies the negative unknowns.
            return new InstantiateUnknowns(fact).NonDestructiveInstantiate(existing);
        }

        private Set<Fact> eraseVersions(Set<Fact> set)
        {
            // The unversioned facts are collected into a set, so facts that differ only by version
            // collapse into one.
            return new HybridSet<Fact>(set.ToList().ConvertAll<Fact>(
                delegate(Fact f) { return f.GetUnversionedFact(); }
                ));
        }

        /// <summary>
        /// Given erased negs and positive subexprs in lhs rhs, get the union of 
        /// erased versions to get relevant unknowns.
        /// </summary>
        /// <param name="erasedNeg"></param>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        private Set<Unknown> getRelevantUnknowns(List<Unknown> erasedNeg, ConjunctiveFact lhs, ConjunctiveFact rhs)
        {
            Set<Unknown> allUnknowns = lhs.Unknowns | rhs.Unknowns;
            Set<Unknown> erasedAll = new HybridSet<Unknown>();
            foreach (var v in allUnknowns)
                erasedAll.Add(v.Erased());

            // Only unknowns that are both requested and present in lhs or rhs are searched. For
            // example, erasedNeg {a, b} with lhs mentioning a versioned copy of a gives {a}.
            return new HybridSet<Unknown>(erasedNeg) & erasedAll;
        }

        /// <summary>
        /// Map each expression node to a singleton set of its candidate.
        /// </summary>
        /// <param name="exprNodes"></param>
        /// <param name="exprCand"></param>
        /// <returns></returns>
        private Map<Unknown,Set<Fact>> merge(List<Unknown> exprNodes, List<Fact> exprCand)
        {
            Map<Unknown, Set<Fact>> res = new Map<Unknown, Set<Fact>>();
            for (int i = 0; i < exprNodes.Count; i++)
            {
                Unknown n = exprNodes[i];
                var exprSet = new HybridSet<Fact>();
                exprSet.Add(exprCand[i]);
                res.Add(n, exprSet);
            }
            return res;
        }

        private List<List<Fact>> getListList(List<Set<Fact>> predSets)
        {
            return predSets.ConvertAll<List<Fact>>(delegate(Set<Fact> s) { return s.ToList(); });
        }

        /// <summary>
        /// Now, get all possible individual solutions.
        /// </summary>
        /// <param name="exprSets"></param>
        /// <returns></returns>
        private AllPossibleEnumerator<Fact> getAllEnumerator(List<Set<Fact>> exprSets)
        {
            var enums = exprSets.ConvertAll<Fact[]>(delegate(Set<Fact> s) { return s.ToList().ToArray(); });
            return new AllPossibleEnumerator<Fact>(enums);
        }
        

        /// <summary>
        /// Time an LHS implies RHS check.
        /// </summary>
        /// <param name="lhs1"></param>
        /// <param name="rhs1"></param>
        /// <returns></returns>
        private bool timedCheckImplication(ConjunctiveFact lhs1, ConjunctiveFact rhs1)
        {
            // Do the implication query.
            string key = "ImplyCheck-OptNeg";
            // The stopwatch key is shared by all queries from this solver. The elapsed time is
            // read right after Stop, so each recorded time belongs to this query.
            GlobalStopwatch.Start(key);
            bool success = Z3TheoremProver.GetInstance().CheckImplication(lhs1, rhs1);
            GlobalStopwatch.Stop(key);
            // Every query is recorded with its result and time, whether it succeeded or not.
            Statistics.GetInstance(debugMode).queryStats(lhs1, rhs1, success, 
                GlobalStopwatch.ElapsedMilliseconds(key));
            return success;
        }

        /// <summary>
        /// Get the predicates corresponding to the unknowns.
        /// </summary>
        /// <param name="neg"></param>
        /// <returns></returns>
        private Map<Unknown, Set<Fact>> getPredicates(Set<Unknown> neg)
        {
            Map<Unknown,Set<Fact>> map = new Map<Unknown, Set<Fact>>();

            // Remove WhiteList and BlackList.
            foreach (var n in neg)
            {                
                // Q must hold an entry for every relevant unknown. The unknowns come from
                // erasedNeg and are not checked against Q.
                Set<Fact> fs = Q[n];

                // Whitelisted facts are removed from the candidates because combine adds them back
                // to every candidate. Leaving them here would make the enumerator produce
                // combinations that differ only by forced facts.
                if (WhiteList.ContainsKey(n))
                    fs = fs - WhiteList[n];

                if (BlackList.ContainsKey(n))
                    fs = fs - BlackList[n];
                
                map.Add(n, fs);
            }
            return map;
        }        

        /// <summary>
        /// Update the min pred map, keeping only the minimums.
        /// </summary>
        /// <param name="newPredMap"></param>
        /// <param name="optNeg"></param>
        /// <returns></returns>
        private Set<Map<Unknown, Set<Fact>>> updateMap(Map<Unknown, Set<Fact>> newPredMap, Set<Map<Unknown, Set<Fact>>> optNeg)
        {
            // tells if we should add newPredMap or not.
            Set<Map<Unknown, Set<Fact>>> newOptNeg = new HybridSet<Map<Unknown, Set<Fact>>>();

            bool addnew = true;
            foreach(var map in optNeg)
            {
                // compare returns a bit mask. Bit 0 is set when the new map's facts imply the
                // stored map's for every key, and bit 1 when the reverse holds. For example, bit 0
                // alone gives 1 and both bits give 3.
                switch (compare(newPredMap, map))
                {
                    // With 1, the stored map is kept and the new map is not added.
                    case 1:     // A > B; discard B, keep A.
                        addnew = false;
                        newOptNeg.Add(map);
                        break;
                    // With 2, the stored map is left out of the rebuilt set. The new map stays
                    // eligible to be added after the loop.
                    case 2:     // A < B; discard A, keep B.
                        // Check for bad optNeg set. 
                        if (!addnew) throw new Exception("");
                        break;
                    case 0:     // Not Comparable. Keep A add B.
                        newOptNeg.Add(map);
                        break;
                    // With 3, the maps imply each other, so the stored one is kept and no
                    // duplicate is added.
                    case 3:     // A = B. Keep A.
                        addnew = false;
                        newOptNeg.Add(map);
                        break;
                    default:    // Unreachable.
                        throw new Exception("Unreachable");
                }
            }

            if (addnew) newOptNeg.Add(newPredMap);
            return newOptNeg;
        }

        private uint compare(Map<Unknown, Set<Fact>> A, Map<Unknown, Set<Fact>> B)
        {
            bool smaller = true, greater = true;
            foreach (var key in A.Keys)
            {
                // Each key's fact set is checked as a whole: the facts of A[key] together must
                // imply the facts of B[key] together. This costs one prover call per key in each
                // direction.
                smaller &= implies(getAE(A[key]), getAE(B[key]));
            }
            foreach (var key in B.Keys)
            {
                greater &= implies(getAE(B[key]), getAE(A[key]));
            }

            // Bit 0 comes from smaller and bit 1 from greater. smaller=true with greater=false
            // gives 1, and both true gives 3.
            return (uint)((smaller?1:0) | (greater ? 1 : 0 ) << 1);
        }

        private Set<Map<Unknown, Set<Fact>>> updateMap(Map<Unknown, Set<Fact>> newPredMap,
            Map<Unknown,Set<Fact>> newExprMap, Set<Map<Unknown, Set<Fact>>> optNeg)
        {
            // tells if we should add newPredMap or not.
            Set<Map<Unknown, Set<Fact>>> newOptNeg = new HybridSet<Map<Unknown, Set<Fact>>>();

            bool addnew = true;
            foreach (var map in optNeg)
            {
                switch (compare(newPredMap, newExprMap, map))
                {
                    case 1:     // A > B; discard B, keep A.
                        addnew = false;
                        newOptNeg.Add(map);
                        break;
                    case 2:     // A < B; discard A, keep B.
                        // Check for bad optNeg set. 
                        if (!addnew) throw new Exception("");
                        break;
                    case 0:     // Not Comparable. Keep A add B.
                        newOptNeg.Add(map);
                        break;
                    case 3:     // A = B. Keep A.
                        addnew = false;
                        newOptNeg.Add(map);
                        break;
                    default:    // Unreachable.
                        throw new Exception("Unreachable");
                }
            }

            // The map that is stored is the union of the predicate part and the expression part,
            // so later calls to split on it recover both parts.
            if (addnew) newOptNeg.Add(newPredMap | newExprMap);
            return newOptNeg;
        }

        private uint compare(Map<Unknown, Set<Fact>> Apred, Map<Unknown, Set<Fact>> Aexpr, Map<Unknown, Set<Fact>> B)
        {
            Map<Unknown, Set<Fact>> Bexpr, Bpred;
            split(B, out Bexpr, out Bpred);

            if (!new HybridSet(Bexpr.Keys).Equals(new HybridSet(Aexpr.Keys))
                || !new HybridSet(Bpred.Keys).Equals(new HybridSet(Apred.Keys)))
                throw new Exception("Maps differ in their domains.");

            // Expression
            foreach (var key in Aexpr.Keys)
            {
                // Expression unknowns must have identical candidate sets. Any difference makes the
                // maps incomparable, whatever their predicates are.
                if (!Aexpr[key].Equals(Bexpr[key])) { return 0; }
            }

            // Predicates
            bool smaller = true, greater = true;
            foreach (var key in Apred.Keys)
            {
                smaller &= implies(getAE(Apred[key]), getAE(Bpred[key]));
            }

            foreach (var key in Bpred.Keys)
            {
                greater &= implies(getAE(Bpred[key]), getAE(Apred[key]));
            }

            return (uint)((smaller ? 1 : 0) | (greater ? 1 : 0) << 1);
        }
                
        /// <summary>
        /// Split the inputted optNeg into expressions and predicates.
        /// </summary>
        /// <param name="B"></param>
        /// <param name="Bexpr"></param>
        /// <param name="Bpred"></param>
        private void split(Map<Unknown, Set<Fact>> B, out Map<Unknown, Set<Fact>> Bexpr, out Map<Unknown, Set<Fact>> Bpred)
        {
            Bexpr = new Map<Unknown, Set<Fact>>();
            Bpred = new Map<Unknown, Set<Fact>>();

            foreach (var key in B.Keys)
            {
                // Unknowns that are neither expression nor relational cause a throw, so every key
                // lands in exactly one of the two maps.
                if(key is UnknownExpression) Bexpr.Add(key, B[key]);
                else if (key is UnknownRelationalExpression) Bpred.Add(key, B[key]);
                else throw new Exception("Infeasible path.");
            }
        }

        private Set<IAbstractElement> getAE(Set<Fact> facts)
        {
            var aes = new HybridSet<IAbstractElement>();
            foreach (Fact f in facts)
                aes.Add(f.AsPredicate);
            return aes;
        }

        private bool implies(Set<IAbstractElement> x, Set<IAbstractElement> y)
        {
            return Z3TheoremProver.GetInstance().CheckImplication(AbstractElementUtils.constructCDomElem(x.ToList()), AbstractElementUtils.constructCDomElem(y.ToList()));
        }

        /// <summary>
        /// Combine solutions to  predicates and terms.
        /// </summary>
        /// <param name="nodes"></param>
        /// <param name="opt"></param>
        /// <returns></returns>
        private Map<Unknown, Set<Fact>> combine(List<Unknown> nodes, List<Set<Fact>> opt, Set<Fact> trueSet)
        {
            Map<Unknown,Set<Fact>> optNeg = new Map<Unknown,Set<Fact>>();
            for (int i = 0; i < nodes.Count; i++)
            {
                // An unknown with no chosen facts is bound to the single fact "true", so the
                // instantiated formula never gets an empty conjunction. Whitelisted unknowns
                // always carry their whitelist facts plus the chosen ones.
                if(!WhiteList.ContainsKey(nodes[i]))
                    optNeg.Add(nodes[i], (opt[i].Count == 0 ? trueSet:opt[i]));
                else 
                    optNeg.Add(nodes[i], WhiteList[nodes[i]] | opt[i]);
            }

            return optNeg;
        }

                

        /// <summary>
        /// Split the input map into predicates and expressions.
        /// </summary>
        /// <param name="map"></param>
        /// <param name="exprNodes"></param>
        /// <param name="exprSets"></param>
        /// <param name="predNodes"></param>
        /// <param name="predSets"></param>
        private void split(Map<Unknown, Set<Fact>> map, out List<Unknown> exprNodes, out List<Set<Fact>> exprSets,
            out List<Unknown> predNodes, out List<Set<Fact>> predSets)
        {
            exprNodes = new List<Unknown>();
            predNodes = new List<Unknown>();
            exprSets = new List<Set<Fact>>();
            predSets = new List<Set<Fact>>();

            foreach (var key in map.Keys)
            {
                if (key is UnknownExpression)
                {
                    exprNodes.Add(key);
                    exprSets.Add(map[key]);
                }
                else if (key is UnknownRelationalExpression)
                {
                    predNodes.Add(key);
                    predSets.Add(map[key]);
                }
                else throw new Exception("Unreachable.");
            }

        }

        /// <summary>
        /// Get the predicates of the input map; expressions are not allowed.
        /// </summary>
        /// <param name="map"></param>
        /// <param name="predNodes"></param>
        /// <param name="predSets"></param>
        private void split(Map<Unknown, Set<Fact>> map, out List<Unknown> predNodes, out List<Set<Fact>> predSets)
        {
            predNodes = new List<Unknown>();
            predSets = new List<Set<Fact>>();

            foreach (var key in map.Keys)
            {
                // Expression unknowns cannot appear among negative unknowns, so reaching this
                // branch throws.
                if (key is UnknownExpression)
                {
                    // Exception; Negated Exprs not allowed.
                    throw new Exception("Cannot happen");
                }
                else if (key is UnknownRelationalExpression)
                {
                    predNodes.Add(key);
                    predSets.Add(map[key]);
                }
                else throw new Exception("Unreachable.");
            }
        }
    }
}
