/*
 * Dictionary with value-based equality and hashing, plus helpers that build new maps by domain
 * restriction, complement and conflict-checked union, and an AddAll that changes the map in place.
 * Equal maps hash the same because the hash adds up per-entry terms, so entry order does not
 * matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BELRETIX.Belrifen.ProgramDS
{
    /// <summary>
    /// A dictionary with value equality, domain restriction, union and a string representation.
    /// </summary>
    /// <typeparam name="D">Domain</typeparam>
    /// <typeparam name="R">Range</typeparam>
    public class Map<D,R> : Dictionary<D,R>
    {
        public Map(IEnumerable<KeyValuePair<D, R>> init)
        {
            foreach (KeyValuePair<D, R> kv in init) this.Add(kv.Key, kv.Value);
        }

        public Map()
        {
        }

        /// <summary>
        /// Two maps are equal when their counts match and every key of o is present here with an
        /// Equals value; with equal counts this one-way check covers both directions.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is Map<D, R>)) return false;
            Map<D, R> o = obj as Map<D, R>;
            if (Count != o.Count) return false;
            foreach (D d in o.Keys)
            {
                if (!this.ContainsKey(d)) return false;
                if (!this[d].Equals(o[d])) return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Starts from Count and adds the key hash XOR the value hash for each entry, wrapping
            // on overflow; with int keys and values, {1 -> 2} gives 1 + (1 ^ 2) = 4. Using the
            // dictionary's Comparer keeps the hash consistent with how keys are matched.
            int h = Count;
            foreach (KeyValuePair<D, R> kv in this)
                h = unchecked(h + (Comparer.GetHashCode(kv.Key) ^ (kv.Value == null ? 0 : kv.Value.GetHashCode())));
            return h;
        }

        public override string ToString()
        {
            return ToString("; ");
        }

        /// <summary>
        /// Sorts a copy of the keys and joins "key -&gt; value" pairs with "; ", e.g. "a -&gt; 1; b
        /// -&gt; 2".
        /// </summary>
        public string ToString(Comparison<D> comparer)
        {
            List<D> kList = new List<D>(Keys);
            kList.Sort(comparer);
            string res = "";
            for (int i = 0; i < Keys.Count; res += (res == "" ? "" : "; ") + kList[i] + " -> " + this[kList[i]], i++) ;
            return res;
        }

        /// <summary>
        /// Restrict property.
        /// </summary>
        public Map<D,R> RestrictDomain(ICollection<D> r)
        {
            // Returns a new map that holds only the keys found in r; this map is left unchanged.
            Map<D, R> n = new Map<D, R>();
            foreach(D d in Keys)
                if(r.Contains(d))
                    n.Add(d, this[d]);
            return n;
        }

        /// <summary>
        /// Complement of RestrictDomain: a new map without the keys in r.
        /// </summary>
        public Map<D, R> EverythingBut(ICollection<D> r)
        {
            Map<D, R> n = new Map<D, R>();
            foreach (D d in Keys)
                if (!r.Contains(d))
                    n.Add(d, this[d]);
            return n;
        }

        /// <summary>
        /// Union over maps. Assumes that the range is a valid range for assignment
        /// </summary>
        public static Map<D,R> operator |(Map<D,R> a, Map<D,R> b)
        {
            return Union(a, b);
        }

        /// <summary>
        /// Copies a, then adds the entries of b. A key found in both is allowed only when the
        /// values are Equal, otherwise it throws: {x -&gt; 1} with {x -&gt; 1, y -&gt; 2} gives {x
        /// -&gt; 1, y -&gt; 2}, but {x -&gt; 3} throws. Neither input is changed.
        /// </summary>
        public static Map<D, R> Union(Map<D, R> a, Map<D, R> b)
        {
            Map<D, R> r = new Map<D, R>(a);
            foreach(D dom in b.Keys)
                if(!a.ContainsKey(dom))
                    r.Add(dom, b[dom]);
                else if(!a[dom].Equals(b[dom]))
                    throw new Exception("Conflicting map being added");
            return r;
        }

        internal string ToString(string delim)
        {
            return Utils.GenericUtils.DictionaryToStr<D, R>(this, delim);
        }

        /// <summary>
        /// Merges into this map: keys already present with an equal value are skipped, while a key
        /// present with a different value reaches Add, which throws ArgumentException.
        /// </summary>
        public void AddAll(Map<D, R> additional)
        {
            foreach(D k in additional.Keys)
            {
                if(this.ContainsKey(k) && this[k].Equals(additional[k]))
                    continue;
                this.Add(k, additional[k]);
            }
        }   
    }
}
