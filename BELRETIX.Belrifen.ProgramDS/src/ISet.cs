/*
 * Untyped set contract built on ICollection and ICloneable. Union, Intersect, Minus and
 * ExclusiveOr each return an ISet. Add, Remove and the bulk AddAll, RemoveAll and RetainAll
 * methods report through a bool result.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.ProgramDS
{
    public interface ISet : ICollection, ICloneable
    {
        ISet Union(ISet a);
        ISet Intersect(ISet a);
        ISet Minus(ISet a);
        ISet ExclusiveOr(ISet a);

        bool Contains(Object o);
        bool ContainsAll(ICollection c);
        bool  IsEmpty { get; }

        bool Add(Object o);
        bool AddAll(ICollection c);
        bool Remove(Object o);
        bool RemoveAll(ICollection c);
        bool RetainAll(ICollection c);
        void Clear();
    }
}
