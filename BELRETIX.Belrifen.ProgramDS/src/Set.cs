/*
 * Provides two abstract set bases, a generic Set<T> and an untyped Set. Subclasses supply the
 * storage primitives such as Add, Remove, Contains, enumeration and Count. On top of these, the
 * bases build union, intersection, difference and symmetric difference on a clone of the receiver,
 * so neither operand changes. Set<T> also offers static versions that accept null operands, the |,
 * &, - and ^ operators, and a lock on the receiver across each multi-step read. Clone creates the
 * copy through Activator.CreateInstance, so each concrete subclass needs a public parameterless
 * constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BELRETIX.Belrifen.ProgramDS
{
	public abstract class Set<T> : ISet<T> {



		public abstract T Find(Predicate<T> match);

		public abstract Set<T> FindAll(Predicate<T> match);

		/// <summary>
		/// Checks that no element fails match, so an empty set yields true.
		/// </summary>
		public bool TrueForAll(Predicate<T> match)
		{
			lock(this) {
				return ! Exists(delegate (T t) { return ! match(t); });
			}
		}

		public abstract bool Exists(Predicate<T> match);

		new public abstract void Add(T o);

		public abstract bool AddBool(T o);

		public abstract void AddAll(ICollection<T> c);

		public abstract void Clear();

		public abstract bool Contains(T o);

		public abstract bool ContainsAll(ICollection<T> c);

		public abstract bool IsEmpty {
			get;
		}

		public abstract bool Remove(T o);

		public abstract bool RemoveAll(ICollection<T> c);

		public abstract bool RetainAll(ICollection<T> c);

		public abstract void CopyTo(T[] array, int index);

		public abstract int Count {
			get;
		}

		public abstract bool
		IsSynchronized {
			get;
		}

		public abstract Object
		SyncRoot {
			get;
		}

		public abstract IEnumerator<T> GetEnumerator ();

		public bool IsReadOnly {
			get { return false; }
		}

		public virtual ISet<T> Union(ISet<T> a)
		{
			ISet<T> union;

			lock(this) {
				union = (ISet<T>)Clone();

				// A null argument leaves the result as a plain copy of this set.
				if(a != null)
					union.AddAll(a);
			}
			return union;
		}

		/// <summary>
		/// Both null gives null and one null gives a copy of the other, so the result is null only
		/// when both inputs are null.
		/// </summary>
		public static ISet<T> Union(ISet<T> a, ISet<T> b)
		{
			ISet<T> union;

			if(a == null && b == null)
				union = null;
			else if(a == null)
				union = (ISet<T>)b.Clone();
			else if(b == null)
				union = (ISet<T>)a.Clone();
			else
				union = a.Union(b);

			return union;
		}

		public static Set<T> operator|(Set<T> a, Set<T> b)
		{
			return (Set<T>)Union(a, b);
		}

		/// <summary>
		/// A null argument yields an empty set of the receiver's type rather than a copy.
		/// </summary>
		public virtual ISet<T> Intersect(ISet<T> a)
		{
			ISet<T> intersection;

			lock(this) {
				intersection = (ISet<T>)Clone();
				if(a != null)
					intersection.RetainAll(a);
				else
					intersection.Clear();
			}

			return intersection;
		}

		/// <summary>
		/// When only a is null, the call becomes b.Intersect(null), which returns an empty set of
		/// b's type, matching intersection with nothing.
		/// </summary>
		public static ISet<T> Intersect(ISet<T> a, ISet<T> b)
		{
			if(a == null && b == null)
				return null;
			else if(a == null)
				return b.Intersect(a);
			else
				return a.Intersect(b);
		}

		public static Set<T> operator&(Set<T> a, Set<T> b)
		{
			return (Set<T>)Intersect(a, b);
		}

		public virtual ISet<T> Minus(ISet<T> a)
		{
			ISet<T> difference;

			lock(this) {
				difference = (ISet<T>)Clone();

				if(a != null)
					difference.RemoveAll(a);
			}

			return difference;
		}

		/// <summary>
		/// A null left side gives null; a null right side gives a copy of a, since removing nothing
		/// changes nothing.
		/// </summary>
		public static ISet<T> Minus(ISet<T> a, ISet<T> b)
		{
			if(a == null)
				return null;
			else
				return a.Minus(b);
		}

		public static Set<T> operator-(Set<T> a, Set<T> b)
		{
			return (Set<T>)Minus(a, b);
		}

		/// <summary>
		/// Toggles membership of each element of a in the copy: {1,2} with {2,3} removes 2, adds 3
		/// and returns {1,3}.
		/// </summary>
		public virtual ISet<T> ExclusiveOr(ISet<T> a)
		{
			ISet<T> difference;

			lock(this) {
				difference = (ISet<T>)Clone();

				foreach(T o in a) {
					if(difference.Contains(o))
						difference.Remove(o);
					else
						difference.Add(o);
				}
			}

			return difference;
		}

		public static ISet<T> ExclusiveOr(ISet<T> a, ISet<T> b)
		{
			if(a == null && b == null)
				return null;
			else if(a == null)
				return (Set<T>)b.Clone();
			else if(b == null)
				return (Set<T>)a.Clone();
			else
				return a.ExclusiveOr(b);
		}

		public static Set<T> operator^(Set<T> a, Set<T> b)
		{
			return (Set<T>)ExclusiveOr(a, b);
		}

		public virtual object Clone()
		{
			Set<T> clone;

			lock(this) {
				clone = (Set<T>)Activator.CreateInstance(GetType());
				clone.AddAll(this);
			}
			return clone;
		}

		System.Collections.IEnumerator 
		System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public override bool
		Equals(object o)
		{
			lock(this) {
				// The count check comes first; without it, {1,2} would equal {1}, since every
				// element of {1} is in {1,2}.
				if(o == null || !(o is Set<T>) || ((Set<T>)o).Count != Count)
					return false;

				foreach(T od in (Set<T>)o)
					if(! Contains(od))
						return false;

				return true;
			}
		}

		/// <summary>
		/// XOR of the element hashes, skipping nulls, does not depend on enumeration order, so
		/// equal sets hash alike; for ints, {1,2} gives 1^2 = 3.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = 0;

			lock(this) {
				foreach(T o in this)
					if(o != null)
						hash ^= o.GetHashCode();
			}
			return hash;
		}

		public List<T> ToList()
		{
			List<T> list;

			lock(this) {
				list = new List<T>();

				foreach(T o in this)
					list.Add(o);

				return list;
			}
		}

		public override string ToString()
		{
			string
				tmp;

			lock(this) {
				tmp = String.Empty;

				foreach(T o in this)
					tmp += (tmp == String.Empty? "" : ", ") + o.ToString();

				return "{" + tmp + "}";
			}
		}

		public string ToString(string delim)
		{
			return ToString(delim, "{", "}");
		}

		/// <summary>
		/// Joins element texts with delim between l and r: with ";", "(" and ")", the set {1,2}
		/// prints as (1;2), in enumeration order.
		/// </summary>
		public string ToString(string delim, string l, string r)
		{
			string
				tmp;

			lock(this) {
				tmp = String.Empty;

				foreach(T o in this)
					tmp += (tmp == String.Empty? "" : delim) + o.ToString();

				return l + tmp + r;
			}
		}
	} // class Set
} // namespace BELRETIX.Belrifen.ProgramDS

namespace BELRETIX.Belrifen.ProgramDS
{
	/// <summary>
	/// Untyped counterpart of Set&lt;T&gt;: the algebra works on a clone, so neither operand changes.
	/// </summary>
	public abstract class Set : ISet {
		public abstract bool Add(Object o);
		public abstract bool Contains(Object o);
		public abstract bool Remove(Object o);
		public abstract void Clear();
		public abstract int Count { get; }
		public abstract System.Collections.IEnumerator GetEnumerator();

		public bool IsEmpty { get { return Count == 0; } }
		public bool IsSynchronized { get { return false; } }
		public Object SyncRoot { get { return this; } }

		/// <summary>
		/// Returns true when at least one Add reported a change.
		/// </summary>
		public bool AddAll(System.Collections.ICollection c)
		{
			bool changed = false;
			lock(this) { foreach(Object o in c) changed |= Add(o); }
			return changed;
		}

		public bool ContainsAll(System.Collections.ICollection c)
		{
			lock(this) { foreach(Object o in c) if(! Contains(o)) return false; }
			return true;
		}

		public bool RemoveAll(System.Collections.ICollection c)
		{
			bool changed = false;
			lock(this) { foreach(Object o in c) changed |= Remove(o); }
			return changed;
		}

		/// <summary>
		/// Collects the elements to drop first and removes them afterwards, so the set is not
		/// changed while it is being enumerated; membership in c is tested against an ArrayList
		/// copy of c.
		/// </summary>
		public bool RetainAll(System.Collections.ICollection c)
		{
			List<Object> removals = new List<Object>();
			ArrayList kept = new ArrayList(c);
			lock(this) {
				foreach(Object o in this)
					if(! kept.Contains(o)) removals.Add(o);
				return RemoveAll(removals);
			}
		}

		public void CopyTo(Array array, int index)
		{
			lock(this) { foreach(Object o in this) array.SetValue(o, index++); }
		}

		public ISet Union(ISet a)
		{
			ISet union = (ISet)Clone();
			if(a != null) union.AddAll(a);
			return union;
		}

		public ISet Intersect(ISet a)
		{
			ISet intersection = (ISet)Clone();
			if(a != null) intersection.RetainAll(a); else intersection.Clear();
			return intersection;
		}

		public ISet Minus(ISet a)
		{
			ISet difference = (ISet)Clone();
			if(a != null) difference.RemoveAll(a);
			return difference;
		}

		/// <summary>
		/// Uses Remove's result to decide: an element that was not there to remove is added
		/// instead.
		/// </summary>
		public ISet ExclusiveOr(ISet a)
		{
			ISet difference = (ISet)Clone();
			foreach(Object o in a)
				if(! difference.Remove(o)) difference.Add(o);
			return difference;
		}

		public virtual object Clone()
		{
			Set clone = (Set)Activator.CreateInstance(GetType());
			clone.AddAll(this);
			return clone;
		}

		/// <summary>
		/// Equal when the counts match and this set contains every element of the other; a non-Set
		/// argument gives false.
		/// </summary>
		public override bool Equals(object o)
		{
			Set other = o as Set;
			return other != null && other.Count == Count && ContainsAll(other);
		}

		public override int GetHashCode()
		{
			int hash = 0;
			lock(this) { foreach(Object o in this) if(o != null) hash ^= o.GetHashCode(); }
			return hash;
		}
	}
}
