/*
 * Enumerates the subsets of a list by counting an integer mask upward from 0 to 2^n - 1, where bit
 * i selects element i. The outer class keeps the last inner enumerator it created, so
 * CurrentComplement reports the elements left out of that enumerator's current subset.
 * GetEnumerator must be called first, and each call replaces the enumerator that CurrentComplement
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class SubsetEnumerator<T> : IEnumerable
    {
        private List<T> elements;
        ElementEnumerator<T> enumerator;

        //if @emptyAcceptable is false, then the empty subset is omitted from the iteration.
        //this would also mean that partition₁-partition₂ == empty subset to the outside world, so they MUST treat
        //complement as a partition.
        bool emptyAcceptable;

        public SubsetEnumerator(List<T> e, bool emptyAcc)
        {          
            elements = e;
            emptyAcceptable = emptyAcc;
        }

        public IEnumerator GetEnumerator()
        {
            enumerator = new ElementEnumerator<T>(this);
            return enumerator;
        }

        public object CurrentComplement
        {
            get
            {
                return enumerator.CurrentComplement;
            }
        }

        private class ElementEnumerator<T> : 
            IEnumerator
        {
            SubsetEnumerator<T> enumerator;
            int curSubset;
            int maxSubsets;
            int numElems;
            bool returnEmpty;

            public ElementEnumerator(SubsetEnumerator<T> e)
            {               
                if (e.elements == null)
                    throw new Exception("null set");
                numElems = e.elements.Count;
                enumerator = e;
                returnEmpty = e.emptyAcceptable;

                // A limit of 30 elements keeps 1 << numElems a positive int; with 3 elements,
                // maxSubsets is 7, so the masks run from 0 to 7.
                if (numElems >= 31)
                    throw new Exception("Too many elements");
                maxSubsets = (1 << numElems) - 1;
                Reset();
            }

            public object Current
            {
                get
                {
                    // Current is valid only after MoveNext has returned true.
                    if (curSubset == -1 || curSubset > maxSubsets)
                        throw new Exception("Current in invalid index state.");

                    List<T> subset = new List<T>();
                    // Example: for elements [a,b,c], mask 5 (binary 101) gives [a,c], and
                    // CurrentComplement gives [b].
                    for (int i = 0; i < numElems; i++)
                        if ((curSubset & (1 << i)) == (1 << i))
                            subset.Add(enumerator.elements[i]);
                    return subset;
                }
            }

            /// <summary>
            /// After Reset, curSubset is -1, so the first call moves to mask 0, the empty subset,
            /// or straight to 1 when empty subsets are not accepted. Once past maxSubsets, every
            /// later call returns false. With zero elements, maxSubsets is 0: this yields one empty
            /// subset if empty is accepted, and none otherwise.
            /// </summary>
            public bool MoveNext()
            {
                if (curSubset > maxSubsets)
                    return false;

                curSubset++;
                if (curSubset == 0 && !returnEmpty)
                    curSubset++;
                if (curSubset > maxSubsets)
                    return false;
                return true;
            }

            public void Reset()
            {
                //MoveNext() will increment @curSubset before Current() is called once.
                curSubset = -1;
            }

            public object CurrentComplement
            {
                get
                {
                    if (curSubset == -1 || curSubset > maxSubsets)
                        throw new Exception("Current in invalid index state.");
                                        
                    List<T> subset = new List<T>();
                    for (int i = 0; i < numElems; i++)
                        if ((curSubset & (1 << i)) == 0)
                            subset.Add(enumerator.elements[i]);
                    return subset;
                }
            }

        }
    }
}
