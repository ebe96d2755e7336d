using System.Collections.Generic;
using System.Collections;


namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    //the k in cᵢ are indices into elementsᵢ. The enumerator retrieves the current element as 
    //     elements₁[c₁] elements₂[c₂] .... and returns them as a list.
    //If an empty subset is desired, that must be done by appending an empty string to elementsᵢ.   
    public class AllPossibleEnumerator<T> : IEnumerable
    {
        private List<T[]> elements;
        ElementEnumerator<T> enumerator;

        public AllPossibleEnumerator(List<T[]> e)
        {
            elements = e;
        }

        public IEnumerator GetEnumerator()
        {
            enumerator = new ElementEnumerator<T>(this);
            return enumerator;
        }

        /// <summary>
        /// The array returned is the live index state and changes as the enumeration moves on.
        /// </summary>
        public int[] GetIndices()
        {
            return enumerator.GetIndices();
        }

        private class ElementEnumerator<T> :
            IEnumerator
        {
            AllPossibleEnumerator<T> enumerator;

            int[] indices;
            int[] maxVals;

            public ElementEnumerator(AllPossibleEnumerator<T> e)
            {                
                // A null list is treated like an empty one, so MoveNext returns false straight
                // away.
                int numElems = e.elements==null?0: e.elements.Count;
                enumerator = e;
                indices = new int[numElems];
                maxVals = new int[numElems];
                Reset();
            }

            public bool MoveNext()
            {                
                int res = -1;
                if (indices.Length == 0)
                    return false;

                //initially, @maxVals[0] != @indices[0]
                if (indices[0] == maxVals[0])
                {
                    for (int i = 0; i < indices.Length; i++)
                    {
                        if (maxVals[i] == 0)
                            return false;
                    }
                    for (int i = 0; i < indices.Length; i++)
                    {
                        indices[i] = maxVals[i] - 1;
                    }
                    return true;
                }

                //If none of the indices[] can be decremented, we are done.
                for (int i = 0; i < indices.Length; i++)
                {
                    if (indices[i] > 0)
                    {
                        res = i;
                        break;
                    }
                }
                if (res == -1)
                {
                    return false;
                }

                //reset all smaller indices,
                for (int i = 0; i < res; i++)
                    indices[i] = maxVals[i] - 1;
                //reduce the @res-th number, and we are done
                indices[res]--;
                return true;
            }

            //Start from the smallest index having maximum value, ending at the largest having no valid elemnents.
            public void Reset()
            {
                int n = 0;
                
                if (enumerator.elements == null)
                    return;

                foreach (T[] array in enumerator.elements)
                {
                    // Starting each index at the array length marks the state as before the first
                    // element; maxVals keeps these lengths for wrapping. An empty array gives a
                    // maximum of -1, so the enumeration yields nothing.
                    indices[n] = array.Length;
                    n++;
                }
                maxVals = (int[])(indices.Clone());
            }

            public object Current
            {
                get
                {
                    List<T> selection = new List<T>();
                    int i = 0;

                    if (enumerator.elements == null)
                        return selection;

                    
                    // Current reads before MoveNext are out of range, since the indices still hold
                    // array lengths.
                    foreach (T[] array in enumerator.elements)
                        selection.Add(array[indices[i++]]);
                    return selection;
                }
            }

            public int[] GetIndices()
            {
                return indices;
            }

        }
    }
}
