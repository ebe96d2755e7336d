/*
 * Holds a map from each Unknown to a set of Facts, filled one entry at a time through addMap. Text
 * output is ordered by Unknown ID, and equality is passed on to the map.
 */
using System;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;

namespace BELRETIX.Belrifen.Domains.Paths
{
    public class Solution
    {
        private Map<Unknown, Set<Fact>> map;

        public Map<Unknown, Set<Fact>> Map
        {
            get { return map; }
        }

        public Solution()
        {
            map = new Map<Unknown, Set<Fact>>();
        }
        public void addMap(Unknown n, Set<Fact> set)
        {
            map.Add(n, set);
        }
        /// <summary>
        /// Sorting by ID makes ToString produce the same entry order every time.
        /// </summary>
        static Comparison<Unknown> byID /* required for sorting for testing reasons */
                            = (Unknown u1, Unknown u2) => { return (u1.ID.CompareTo(u2.ID)); };
        public override string ToString()
        {

            return (map.ToString(byID));


        }

        public override bool Equals(object obj)
        {
            // Any object that is not a Solution, including null, compares unequal.
            if (!(obj is Solution))
                return false;
            return (this.map.Equals((obj as Solution).map));
        }

    }
}
