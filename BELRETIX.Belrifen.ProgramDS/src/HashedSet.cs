/*
 * A DictionarySet stored in a Hashtable; the collection constructor chains to this() so that the
 * storage exists before AddAll runs.
 */
using System.Collections;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.ProgramDS
{
    public class HashedSet : DictionarySet
    {
        public HashedSet()
        {
            this.InternalDictionary = new Hashtable();
        }

        public HashedSet(ICollection initialValues)
            : this()
        {
            AddAll(initialValues);
        }
    }
}
