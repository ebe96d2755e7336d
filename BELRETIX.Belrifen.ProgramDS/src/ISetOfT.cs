/*
 * Generic counterpart of the untyped set contract. It differs in that Add and AddAll return void,
 * while Remove and the bulk RemoveAll and RetainAll methods still return bool.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.ProgramDS
{
    public interface ISet<T> : ICollection<T>, ICloneable
    {
        ISet<T> Union(ISet<T> a);
        ISet<T> Intersect(ISet<T> a);
        ISet<T> Minus(ISet<T> a);
        ISet<T> ExclusiveOr(ISet<T> a);

        bool Contains(T o);
        bool ContainsAll(ICollection<T> c);
        bool IsEmpty { get; }

        void Add(T o);
        void AddAll(ICollection<T> c);
        bool Remove(T o);
        bool RemoveAll(ICollection<T> c);
        bool RetainAll(ICollection<T> c);
        void Clear();
    }
}
