using System;
using System.Collections.Generic;
using System.Linq;

using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;

namespace BELRETIX.Belrifen.Domains.Paths
    {
    /// <summary>
    /// DESCRIPTION
    /// When ever we do inter processural analysis, i.e. analysis across procedure calls
    /// through eterm, we need to use eterm for capturing unknowns. The unknowns may be
    /// instantiated using Eterm's semantics, when we give it input eterm as well as what
    /// is captured in Eterm. To use Eterm, which works only on facts, we create a scaffold
    /// of the facts from Eterm that we want to instantiate. This way we can use the instantiation
    /// mechanisms with Eterm. This class is a helper class 
    /// </summary>
    public class InstantiateUnknowns
        {
        private ConjunctiveFact scaffold;


        /// <summary>
        /// Constructs an facts based on the input Eterm that has holes in it. some Eterm
        /// has been filled up with the result of eterm propagation through analysis over
        /// procedure calls.
        /// </summary>
        public InstantiateUnknowns(ConjunctiveFact factWithHoles)
            {
            scaffold = factWithHoles;
            }

        /// <summary>
        /// We create a new fact by instantiating only those unknowns that are referenced
        /// in the fact, using the mapOfAllUnk
        /// Does not change the original fact, and its versions.
        /// </summary>
        public ConjunctiveFact NonDestructiveInstantiate(
            Map<Unknown, Set<Fact>> mapOfAllUnk
            )
            {
            // A fact with no unknowns needs no map; a clone keeps the scaffold itself unchanged.
            if (scaffold.Unknowns.Count == 0) return scaffold.Clone();
            // Only the unknowns that occur in the scaffold are looked up, so unrelated entries in
            // the full map are dropped.
            var mapUsed = getExtendedMap(scaffold.Unknowns, mapOfAllUnk);
            return scaffold.NonDestructiveInstantiateUsing(mapUsed);
            }

        /// <summary>
        /// The map given is from non-versioned unknown to set of facts.
        /// Please note that the Grand tuple has a mapping of Unknown to Set of Etems. The Facts are
        /// taken from Set of Eterms. This is mentioned for clarity's sake.
        /// </summary>
        public ConjunctiveFact Instantiate(
            Map<Unknown, Set<Fact>> mapOfAllUnk,
            Set<Unknown> unkToInstantiate,
            out Map<Unknown, Set<Fact>> mapUsed
            )
            {
            // When none of the requested unknowns occur in the scaffold, an empty used map and a
            // clone are returned, so the caller never shares the scaffold.
            if ((scaffold.Unknowns & unkToInstantiate).Count == 0)
                {
                mapUsed = new Map<Unknown, Set<Fact>>();
                return scaffold.Clone();
                }
            mapUsed = getExtendedMap(unkToInstantiate, mapOfAllUnk);
            return scaffold.InstantiateUsing(mapUsed);
            }
        
        /// <summary>
        /// The map given is indexed by non-versioned unknowns
        /// For each unknown in the versioned set, pick the facts from
        /// the non-versioned unknown and add the correct version to them
        /// Also, make the key be the versioned unknown
        /// 
        /// If a versioned unknown is not mapped in the unversioned map, then
        /// just ignore it.
        /// </summary>
        private Map<Unknown, Set<Fact>> getExtendedMap(Set<Unknown> versioned,
            Map<Unknown, Set<Fact>> unversioned)
            {
            Map<Unknown, Set<Fact>> retval = new Map<Unknown, Set<Fact>>(); 

            Dictionary<int, Unknown> unvDict = new Dictionary<int, Unknown>();
            foreach (Unknown unv in unversioned.Keys)
                {
                // Matching is by ID rather than by the Unknown itself, because the versioned keys
                // differ from the unversioned ones; two unversioned keys sharing an ID make Add
                // throw.
                unvDict.Add(unv.ID, unv);
                }
            foreach (Unknown ver in versioned)
                {
                // Unknowns with no entry in the unversioned map are skipped, so the returned map
                // may cover fewer unknowns than were asked for.
                if (!unvDict.ContainsKey(ver.ID)) continue;
                // The key is the versioned unknown, and its facts are copied with that version,
                // e.g. an unknown with ID 3 at version 2 gets the facts stored under ID 3, each
                // rewritten to version 2.
                retval.Add(ver, addVersion( unversioned[ unvDict[ver.ID] ], ver.Version));
                }
            return retval;
            }

        /// <summary>
        /// Builds a fresh set so the facts in the input map are not replaced by their versioned
        /// copies.
        /// </summary>
        private Set<Fact> addVersion(Set<Fact> facts, int version)
            {
            Set<Fact> retval = new HybridSet<Fact>();
            foreach (Fact f in facts)
                {
                retval.Add(f.GetVersionedFact(version));
                }
            return retval;
            }
        }
    }
