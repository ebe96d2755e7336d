/*
 * Builds the constraint lists for two analyses of a VCSemantics program: LoopClass and
 * EquivalenceClass each loop over every value of their own enum and dispatch on it to a generator.
 * LoopClass makes one RankingFn per loop, pairing its erased guard and rank unknowns with their
 * fact sets from AllFacts. EquivalenceClass makes a single IndexDistinct that maps each
 * UnknownExpression key of AllFacts to its facts. Every enum value needs a matching switch case,
 * or the constructor throws.
 */
using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;
namespace BELRETIX.Belrifen.Domains.Paths {
    public class LoopClass {
        /// <summary>
        /// Filled once in the constructor; Constraints hands out this same list, so callers'
        /// changes show up in Count.
        /// </summary>
        private List<LoopClassCnstr> constraints;

        public int Count { get { return constraints.Count; } }

        public List<LoopClassCnstr> Constraints { get { return constraints; } }

        /// <summary>
        /// Subclasses set type in their constructor, so Type tells callers which concrete class to
        /// cast to.
        /// </summary>
        public abstract class LoopClassCnstr {
            protected LoopClassType type;

            public LoopClassType Type { get { return type; } }

            protected LoopClassCnstr() { }

        }

        public class RankingFn : LoopClassCnstr {
            private Unknown guard;
            private Unknown rank;
            private Set<Fact> gPreds;
            private Set<Fact> rExpr;
            /// <summary>
            /// Comes from program.RanksAndGuards and is handed to every loop's RankingFn
            /// unfiltered, so it is not specific to this loop.
            /// </summary>
            private Map<Fact, Fact> gPredrPredMap;

            public Unknown GuardUnknown { get { return guard; } }
            public Unknown RankUnknown { get { return rank; } }
            public Set<Fact> RankExprs { get { return rExpr; } }
            public Set<Fact> GuardPreds { get { return gPreds; } }
            public Map<Fact, Fact> Mapping { get { return gPredrPredMap; } }
            public RankingFn( Unknown g, Unknown r, Set<Fact> gPreds, Set<Fact> rExpr, Map<Fact, Fact> GToRMap ) {
                type = LoopClassType.RANKINGFN;
                guard = g;
                rank = r;
                this.gPreds = gPreds;
                this.rExpr = rExpr;
                this.gPredrPredMap = GToRMap;
            }
        }

        public enum LoopClassType {
            RANKINGFN
        }

        public LoopClass( VCSemantics program ) {
            constraints = new List<LoopClassCnstr>();
            // Each generator's results are appended in enum order; with RANKINGFN as the only
            // value, the list holds just ranking-function constraints.
            foreach (LoopClassType type in Enum.GetValues(typeof(LoopClassType)))
                constraints.AddRange(this.generateConstraints(program, type));
        }

        private List<LoopClassCnstr> generateConstraints(VCSemantics program, LoopClassType classType) {
            switch (classType) {
                case LoopClassType.RANKINGFN: return genRankingFnCnstr(program);
            }
            // Reached only when an enum value gets no case in the switch above.
            throw new Exception("Unreachable");
        }

        private List<LoopClassCnstr> genRankingFnCnstr( VCSemantics program ) {
            List<LoopClassCnstr> cns = new List<LoopClassCnstr>();
            // One constraint per loop, in the order of program.Constraints.Loops; no loops gives
            // an empty list.
            foreach (Loop l in program.Constraints.Loops) {
                // Erased() is used as the key into AllFacts, which throws if the key is missing.
                Unknown g = l.Guard.Erased(), r = l.Rank.Erased();
                cns.Add(new RankingFn(g, r, program.AllFacts[g], program.AllFacts[r], program.RanksAndGuards));
            }
            return cns;
        }

    }

    public class EquivalenceClass {
        private List<EqClassCnstr> constraints;

        public int Count { get { return constraints.Count; } }

        public List<EqClassCnstr> Constraints { get { return constraints; } }

        public EquivalenceClass( VCSemantics program ) {
            constraints = new List<EqClassCnstr>();
            foreach (EqClassType type in Enum.GetValues(typeof(EqClassType)))
                constraints.AddRange(this.generateConstraints(program, type));
        }

        private List<EqClassCnstr> generateConstraints( VCSemantics program, EqClassType classType ) {
            switch (classType) {
                case EqClassType.INDEX_DISTINCT: return genIndexDistinctCnstr(program);
                    
            }
            throw new Exception("Unreachable");
        }

        public enum EqClassType { INDEX_DISTINCT };

        public abstract class EqClassCnstr {
            protected EqClassType type;
            public EqClassType Type {
                get { return type; }
            }
            protected EqClassCnstr() { }
        }

        public class IndexDistinct : EqClassCnstr {
            
            /// <summary>
            /// Keyed by the unknown; Dictionary.Add throws on a duplicate key, so CheckAdd must not
            /// see the same unknown twice.
            /// </summary>
            private Dictionary<Unknown, Set<Fact>> disjointSets;

            /// <summary>
            /// Returns a new list each call, so editing it does not change disjointSets.
            /// </summary>
            internal List<Unknown> Nodes { get { return new List<Unknown>(disjointSets.Keys); } }
            
            /// <summary>
            /// Throws KeyNotFoundException for an unknown that CheckAdd did not add.
            /// </summary>
            internal Set<Fact> GetClusters( Unknown n ) { return this.disjointSets[n]; }

            public IndexDistinct(  ) {
                this.type = EqClassType.INDEX_DISTINCT;
                this.disjointSets = new Dictionary<Unknown, Set<Fact>>();
            }
            internal void CheckAdd( Map<Unknown, Set<Fact>> allFacts ) {
                // Only keys that are UnknownExpression are kept; the rest of allFacts is skipped.
                foreach (Unknown n in allFacts.Keys)
                    if (n is UnknownExpression)
                        this.disjointSets.Add(n, allFacts[n]);
            }


            
        }

        /// <summary>
        /// Always returns exactly one IndexDistinct, which is empty when AllFacts has no
        /// UnknownExpression keys.
        /// </summary>
        private List<EqClassCnstr> genIndexDistinctCnstr( VCSemantics program ) {
            IndexDistinct cns = new IndexDistinct();
            cns.CheckAdd(program.AllFacts);
            return new List<EqClassCnstr>{ cns };
        }

        

    }
}
