/*
 * A DictionarySet stored in a ListDictionary, a linked-list store whose lookups check entries one
 * at a time.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace BELRETIX.Belrifen.ProgramDS
{
    public class ListSet : DictionarySet
    {
        public ListSet()
        {
            this.InternalDictionary = new ListDictionary();
        }

        public ListSet(ICollection initialValues) : this()
        {
            AddAll(initialValues);
        }

        /// <summary>
        /// Casts each key to T, so an element of any other type throws InvalidCastException.
        /// </summary>
        public List<T> ToList<T>()
        {
            List<T> result = new List<T>();
            foreach (T element in this.InternalDictionary.Keys)
            {
                result.Add(element);
            }
            return result;
        }
    }
}
