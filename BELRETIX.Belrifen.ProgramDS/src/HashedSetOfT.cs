/*
 * A HybridSet whose hash code depends only on the elements it holds, so equal contents give equal
 * hashes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized; //-- for HybridDictionary


namespace BELRETIX.Belrifen.ProgramDS
{
    public class HashedSet<T> : HybridSet<T> where T : class
    {
	#region "constructors"
        public HashedSet(ICollection<T> init): base(init)
        {
        }
        #endregion

        //-- generate my own hash for this instance.
        public override int GetHashCode()
        {
            // Sorting by element hash puts the elements in a fixed order before they are combined.
            List<T> list = ToList();
            list.Sort(delegate(T t1, T t2)
                {
                    return t1.GetHashCode().CompareTo(t2.GetHashCode());
                });

            // Starts from the hash of the string "1" and XORs in each element's hash, so the
            // result does not depend on insertion order.
            int result = "1".GetHashCode();
            foreach (T o in list) result = result ^ o.GetHashCode();
            return result;

        }
        }
}
