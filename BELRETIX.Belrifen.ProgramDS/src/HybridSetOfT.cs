/*
 * Generic set backed by a HybridDictionary, with constructors that copy elements in and predicate
 * searches that run over ToList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace BELRETIX.Belrifen.ProgramDS
{
    public class HybridSet<T>: DictionarySet<T> where T : class
    {
	#region "constructors"
        public HybridSet(): base()
        {
            InternalDictionary = new HybridDictionary();
        }

        /// <summary>
        /// this() runs first, so InternalDictionary exists before AddAll writes to it.
        /// </summary>
        public HybridSet(ICollection<T> initialValues): this()
        {
            AddAll(initialValues);
        }

        
	public HybridSet(Set<T> initialValues): this()
        {
            // Add skips elements that are already present, so duplicates in the source are stored
            // once.
            foreach (T o in initialValues) Add(o);
        }

        #endregion


	//-- Generics support.
	public override T Find (Predicate<T> match)
	{
		// Returns null when no element matches, because T is a class.
		return ToList().Find(match);
	}

	public override Set<T> FindAll (Predicate<T> match)
	{
		// The matches go through the ICollection<T> constructor, so the result is a new set that
		// is separate from this one.
		return new 
			HybridSet<T>(ToList().FindAll(match));
	}

	public override bool Exists (Predicate<T> match)
	{
		return ToList().Exists (match);
	}

        
    }

}
