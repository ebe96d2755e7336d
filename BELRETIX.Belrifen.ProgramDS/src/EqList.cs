/*
 * A List<T> that compares and hashes by contents. Two lists are equal when they have the same
 * length and Equals holds at each index, and ToString joins the elements with ", ".
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace BELRETIX.Belrifen.ProgramDS
{
    #region list with equals
    public class EqList<T> : List<T>
    {

        public EqList() : base() { }
        public EqList(List<T> init) : base(init) { }

        /// <summary>
        /// Returns false for anything that is not an EqList&lt;T&gt; or that differs in Count. A
        /// null element in this list throws when its Equals is called.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is EqList<T>))
                return false;
            bool retVal = true;
            EqList<T> l = obj as EqList<T>;
            if (this.Count != l.Count)
                return false;
            for (int i = 0; i < Count; ++i)
                retVal &= this[i].Equals(l[i]);
            return retVal;

        }

        public override string ToString()
        {
            return Utils.ListUtils.GenericListToStr<T>(this, ", ");
        }
        public override int GetHashCode()
        {
            // XOR ignores order, so permutations of a list share a hash code, and two equal
            // elements cancel each other out.
            int retVal = new short().GetHashCode();
            foreach (T t in this)
                retVal = retVal ^ t.GetHashCode();
            return retVal;
        }
    }
    #endregion
}
