using System;
using System.Collections;
using System.Collections.Specialized; //-- for HybridDictionary
using System.Collections.Generic;


namespace BELRETIX.Belrifen.ProgramDS
{
    //----------------------------------------
    //-- Partial implementation of Set based upon a Dictionary
    //-- Keys - stored in the Dictionary; Values - Placeholder
    public abstract class DictionarySet<T>: Set<T> where T : class
    {
        static readonly Object PlaceholderObject = new Object();
        protected Object Placeholder
        {
            get { return PlaceholderObject; }
        }

        //-- InternalDictionary, to be instantiated by the subclass
        protected IDictionary InternalDictionary = null;

        //-- cached list of the keys
        private List<T> keysEnum = null;

        /// <summary>
        /// A subclass must assign InternalDictionary before anything is added.
        /// </summary>
        protected DictionarySet() : base()
        {
        }

        //-- add an element to the instance of the set
        public override void Add(T o)
        {
            lock (this)
            {
                // Any change clears the cached key list so the next enumeration rebuilds it.
                keysEnum = null;
                // The IDictionary indexer returns null for a missing key, and stored values are
                // never null, so a duplicate is ignored here.
                if (InternalDictionary[o] != null) return;
                InternalDictionary.Add(o, PlaceholderObject);
            }
        }

        /// <summary>
        /// Same as Add, but returns false when the element was already present.
        /// </summary>
        public override bool AddBool(T o)
        {
            lock (this)
            {
                keysEnum = null;
                if (InternalDictionary[o] != null) return false;
                InternalDictionary.Add(o, PlaceholderObject);
                return true;
            }
        }

        //--- Add all in collection c
        public override void AddAll(ICollection<T> c)
        {
            lock (this)
            {
                keysEnum = null;
                // Add takes the same lock again. Monitor locks are re-entrant, so the nested call
                // goes through.
                foreach (T o in c) Add(o);
            }
        }

        //--- check containment of element o
        public override bool Contains(T o)
        {
            lock (this)
            {
                return (InternalDictionary[o] != null);
            }
        }

        //-- check containment of collection c
        public override bool ContainsAll(ICollection<T> c)
        {
            lock (this)
            {
                foreach (T o in c)
                {
                    if (!Contains(o)) return false;
                }
                return true;
            }
        }


        //--- remove element from set and return boolean result of
        //--- whether it was actually removed
        public override bool Remove(T o)
        {
            lock (this)
            {
                keysEnum = null;
                bool result = Contains(o);

                if (result)
                {
                    InternalDictionary.Remove(o);
                }

                return result;
            }
        }

        //--- remove all elements in collection c
        //--- retaining only elements not present in the collection.
        //--- returns boolean value if anything removed.
        public override bool RemoveAll(ICollection<T> c)
        {
            lock (this)
            {
                keysEnum = null;
                bool result = false;

                foreach (T o in c) result |= Remove(o);

                return result;
            }
        }

        //--- retain all elements in collection c
        //--- removes elements not present in the collection.
        //--- returns boolean value if anything removed.
        public override bool RetainAll(ICollection<T> c)
        {
            lock (this)
            {
                keysEnum = null;
                // Copying c into a set gives constant-time membership checks instead of scanning c
                // once per element.
                Set<T> KeysCopy = new HybridSet<T>(c);
                Set<T> removals = new HybridSet<T>();

                // Removals are gathered first and applied after the loop. Enumerating goes over
                // the cached key list, so the dictionary itself is not changed while it is being
                // walked.
                foreach (T o in this)
                {
                    if (!KeysCopy.Contains(o)) removals.Add(o);
                }

                return RemoveAll(removals);
            }
        }

        //--- copy all keys in the array, starting at index
        public override void CopyTo(T[] array, int index)
        {
            lock (this)
            {
                InternalDictionary.Keys.CopyTo(array, index);
            }
        }

        //--- count
        public override int Count
        {
            get
            {
                lock (this)
                {
                    return InternalDictionary.Count;
                }
            }

        }

        /// <summary>
        /// Reports false even though members lock on this, so callers that rely on this flag must
        /// lock themselves.
        /// </summary>
        public override bool IsSynchronized
        {
            get
            {
                return false;
            }
        }


        public override object SyncRoot
        {
            get
            {
                lock (this)
                {
                    // This is the dictionary's root, not the object that the set's own methods
                    // lock.
                    return InternalDictionary.SyncRoot;
                }
            }
        }

        public override bool IsEmpty
        {
            get
            {
                lock (this)
                {
                    return InternalDictionary.Count == 0;
                }
            }
        }

        //--- return an IEnumerator over the Keys
        public override IEnumerator<T> GetEnumerator()
        {
            // The cached key list is reused until the next change. An enumerator handed out
            // earlier keeps walking the old list, so it sees a snapshot.
            lock (this)
            {
                if (keysEnum == null)
                {
                    keysEnum = new List<T>();
                    foreach (T key in InternalDictionary.Keys) keysEnum.Add(key);
                }
                return keysEnum.GetEnumerator();
            }
        }

        public override void Clear()
        {
            lock (this)
            {
                keysEnum = null;
                InternalDictionary.Clear();
            }
        }
    }
}

namespace BELRETIX.Belrifen.ProgramDS
{
    //-- Untyped Set kept as the keys of a non-generic dictionary that the subclass supplies
    public abstract class DictionarySet : Set
    {
        protected IDictionary InternalDictionary = null;

        public override bool Add(Object o)
        {
            lock (this)
            {
                if (InternalDictionary.Contains(o)) return false;
                InternalDictionary.Add(o, InternalDictionary);
                return true;
            }
        }

        public override bool Contains(Object o)
        {
            lock (this) { return InternalDictionary.Contains(o); }
        }

        public override bool Remove(Object o)
        {
            lock (this)
            {
                if (!InternalDictionary.Contains(o)) return false;
                InternalDictionary.Remove(o);
                return true;
            }
        }

        public override void Clear()
        {
            lock (this) { InternalDictionary.Clear(); }
        }

        public override int Count
        {
            get { lock (this) { return InternalDictionary.Count; } }
        }

        //-- enumerates a snapshot of the keys, so the set may change while it is walked
        public override IEnumerator GetEnumerator()
        {
            lock (this) { return new ArrayList(InternalDictionary.Keys).GetEnumerator(); }
        }
    }
}
