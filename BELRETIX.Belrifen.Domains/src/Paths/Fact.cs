/*
 * Interns facts so that one Fact object stands for each distinct predicate or expression it wraps.
 * The static factory methods look in a shared dictionary under a class-wide lock and construct
 * only on a miss. Each constructor registers the new object itself, so constructors must run under
 * that lock. Versioned facts live in separate per-version tables, keyed by the unversioned input
 * while holding the versioned form. A predicate fact can be unpacked into its atomic facts to test
 * truth or to convert it to an expression.
 */
using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;

namespace BELRETIX.Belrifen.Domains.Paths
{
  public class Fact
  {
    private static object _ClassLock = new object();
    /// <summary>
    /// Next ID for a plain Fact; it increments by one per construction, so plain facts get 0, 1, 2
    /// and so on in creation order.
    /// </summary>
    private static int _GlobalID = 0;
    private static Dictionary<IAbstractElement, Fact> _Preds = new Dictionary<IAbstractElement, Fact>();
    private static Dictionary<Expr, Fact> _Exprs = new Dictionary<Expr, Fact>();
    /// <summary>
    /// Per-version caches, keyed first by version number and then by the element as it was before
    /// versioning.
    /// </summary>
    private static Dictionary<int, Dictionary<IAbstractElement, Fact>> _VerPreds = new Dictionary<int, Dictionary<IAbstractElement, Fact>>();
    private static Dictionary<int, Dictionary<Expr, Fact>> _VerExprs = new Dictionary<int, Dictionary<Expr, Fact>>();

    private bool isPred;
    private IAbstractElement pred;
    private Expr expr;
    private int id;
    public int ID { get { return id; } }
    public bool IsPred { get { return isPred; } }
    public IAbstractElement AsPredicate { get { if (isPred == false) throw new Exception("Invalid context."); return pred; } }

    private Fact(IAbstractElement pred)
    {
      this.isPred = true;
      this.pred = pred;
      this.expr = null;
      this.id = _GlobalID++;
      // Dictionary.Add throws on a duplicate key, so callers must check the cache first while
      // holding _ClassLock.
      _Preds.Add(pred, this);
    }
    private Fact(Expr expr)
    {
      this.isPred = false;
      this.expr = expr;
      this.pred = null;
      this.id = _GlobalID++;
      _Exprs.Add(expr, this);
    }
    public static Fact GetFact(IAbstractElement pred)
    {
      lock (_ClassLock)
      {
	if (_Preds.ContainsKey(pred)) return _Preds[pred];
	else return new Fact(pred);
      }
    }
    public static Fact GetFact(Expr expr)
    {
      lock (_ClassLock)
      {
	if (_Exprs.ContainsKey(expr)) return _Exprs[expr];
	else return new Fact(expr);
      }
    }
    public Expr ToExpr()
    {
      if (this.isPred == true) throw new Exception("Invalid calling context.");
      return this.expr;
    }
    public Expr PredToExpr()
    {
      if (this.isPred == false) throw new Exception("Invalid calling context.");
      List<GDCandUFSAtomicElement> allFacts = this.getAllFacts();
      // Only a predicate that reduces to exactly one atomic fact can become an expression; zero or
      // several atomic facts throw.
      if(allFacts.Count != 1) throw new Exception("Has to be a solo atomic fact.");
      return allFacts[0].ToExpr();
    }
    public bool IsTrue()
    {
      if (this.isPred == false) throw new Exception("Invalid calling context.");
      List<GDCandUFSAtomicElement> allFacts = this.getAllFacts();
      // True only when there is a single atomic fact and it is true; two atomic facts give false
      // even if both are true.
      if (allFacts.Count==1 && allFacts[0].IsTrue()) return true;
      else return false;
    }
    private List<GDCandUFSAtomicElement> getAllFacts()
    {
      // Relies on pred being a GDCandUFSElement; atomic facts are taken without saturation and
      // cast to GDCandUFSAtomicElement.
      return (this.pred as GDCandUFSElement).GetAtomicFacts(SaturationFlag.NoSaturation).ConvertAll<GDCandUFSAtomicElement>(delegate(IAtomicFact a) { return a as GDCandUFSAtomicElement; });
    }
    public override string ToString()
    {
      if (isPred) return pred.ToString();
      else return expr.ToString();
    }
    /// <summary>
    /// Equality and hashing follow the kind and the wrapped predicate or expression, not the ID, so
    /// two Facts with equal content compare equal.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (!(obj is Fact)) return false;
      else
      {
	Fact arg = obj as Fact;
	if (!this.isPred.Equals(arg.isPred)) return false;
	else
	{
	  if (isPred)
	    return this.pred.Equals(arg.pred);
	  else return this.expr.Equals(arg.expr);
	}
      }
    }
    public override int GetHashCode()
    {
      if (isPred) return this.pred.GetHashCode();
      else return expr.GetHashCode();
    }

    /// <summary>
    /// Strips the version and interns the result through the plain caches.
    /// </summary>
    public Fact GetUnversionedFact()
    {
      if (this.isPred)
      {
	return GetFact(AbstractElementUtils.makeUnversioned(pred));
      }
      else
      {
	return GetFact(ExprGetter.makeUnversioned(expr));
      }
    }

    public Fact GetVersionedFact(int version)
    {
      lock (_ClassLock)
      {
	// Makes sure both per-version tables exist before the lookups below index them by version.
	if (!_VerPreds.ContainsKey(version)) _VerExprs.Add(version, new Dictionary<Expr, Fact>());
	if (!_VerPreds.ContainsKey(version)) _VerPreds.Add(version, new Dictionary<IAbstractElement, Fact>());
      }
      if(isPred)
	return GetFact(pred, version);
      else return GetFact(expr, version);
    }
    private Fact GetFact(IAbstractElement pred, int version)
    {
      lock (_ClassLock)
      {
	if (_VerPreds[version].ContainsKey(pred)) return _VerPreds[version][pred];
	else return new Fact(pred, version);
      }
    }
    private Fact GetFact(Expr expr, int version)
    {
      lock (_ClassLock)
      {
	if (_VerExprs[version].ContainsKey(expr)) return _VerExprs[version][expr];
	else return new Fact(expr, version);
      }
    }
    private Fact(IAbstractElement pred, int version)
    {
      this.isPred = true;
      this.pred = AbstractElementUtils.makeVersioned(pred, version);
      this.expr = null;
      // Versioned facts do not draw from _GlobalID; the ID is the negated version, so every fact
      // made for version 3 has ID -3.
      this.id = -version;
      // Keyed by the incoming pred while the field holds the versioned form, so a later lookup
      // with the same input finds this object.
      _VerPreds[version].Add(pred, this);
    }
    private Fact(Expr expr, int version)
    {
      this.isPred = false;
      this.expr = ExprGetter.makeVersioned(expr, version);
      this.pred = null;
      this.id = -version;
      _VerExprs[version].Add(expr, this);
    }
  }
}
