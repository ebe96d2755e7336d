/*
 * A DictionarySet whose internal dictionary is a SortedList, so its members are kept in SortedList
 * key order.
 */
#define DEBUG

using System.Collections.Generic;
using System.Collections;

namespace BELRETIX.Belrifen.ProgramDS
{
    #region GenericSets

    public class SortedSet : DictionarySet
    {
        public SortedSet()
            : base()
        {
           
          InternalDictionary = new SortedList();
        }
        /// <summary>
        /// Chaining to this() installs the SortedList before AddAll runs.
        /// </summary>
        public SortedSet(ICollection initialValues)
            : this()
        {
            base.AddAll(initialValues);
        }
    }
    #endregion
}
