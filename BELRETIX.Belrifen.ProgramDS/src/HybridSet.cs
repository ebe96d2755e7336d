/*
 * Untyped set that stores its members as keys of a HybridDictionary, which the base class reads
 * and writes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace BELRETIX.Belrifen.ProgramDS
{
    public class HybridSet: DictionarySet
    {
	#region "constructors"
        public HybridSet(): base()
        {
            InternalDictionary = new HybridDictionary();
        }

        /// <summary>
        /// Chaining to this() creates the dictionary before AddAll inserts the initial values.
        /// </summary>
        public HybridSet(ICollection initialValues): this()
        {
            AddAll(initialValues);
        }
        #endregion
    }

}
