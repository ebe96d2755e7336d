/*
 * Keeps two Maps in step, one from S to T and one back, so a value can be looked up from either
 * side.
 */
using System.Collections.Generic;

namespace BELRETIX.Belrifen.ProgramDS
{
    public class Bijection<S, T>
    {
        Map<S, T> fwd;
        Map<T, S> rev;
        int count;

        public int Count { get { return count; } }

        public Dictionary<S,T>.KeyCollection FwdKeys { get { return fwd.Keys; } }

        public Dictionary<T, S>.KeyCollection RevKeys { get { return rev.Keys; } }


        public Bijection()
        {
            fwd = new Map<S, T>();
            rev = new Map<T, S>();
            count = 0;
        }

        /// <summary>
        /// Both maps use Dictionary.Add, so an s or t that is already present throws
        /// ArgumentException; count rises only after both adds succeed.
        /// </summary>
        public void Add(S s, T t)
        {
            fwd.Add(s, t);
            rev.Add(t, s);
            count++;
        }

        public bool ContainsFwdKey(S s)
        {
            return fwd.ContainsKey(s);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown key; check ContainsFwdKey first.
        /// </summary>
        public T LookupFwd(S s)
        {
            return fwd[s];
        }

        public bool ContainsRevKey(T t)
        {
            return rev.ContainsKey(t);
        }

        public S LookupRev(T t)
        {
            return rev[t];
        }

        public override string ToString()
        {
            return fwd.ToString();
        }

        public string ToString(string p)
        {
            return fwd.ToString(p);
        }
    }
}
