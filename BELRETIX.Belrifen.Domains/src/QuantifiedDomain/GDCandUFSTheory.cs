using BELRETIX.Belrifen.ProgramDS;
using System.Resources;
using System.Runtime.CompilerServices;
using Microsoft.Z3;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// The Guarded domain works in some what similar way to the powerset of cons (or predicated) domain.
    /// 
    /// This is a quantified domain which lets us represent quantified properties of the form
    /// A => P(R) where A is in a conjunctive domain like polyhedra or equality domain and P is a 
    /// predicate over R.
    /// The primitive predicates currently include 
    ///     (a) prefix: predicate of the form forall i st 0 <= i < x : A[0][i]op y or forall i st 0 <= i < x : A[0][i]op A[0][x-1], op==  <= or >=
    ///     (b) order  : relations between neighboring elements like forall i st 0 <= i < x-1 : A[0][i] op A[0][i+1], op==  <= or >= or ==
    ///     (c) partitioned : predicates like forall i st 0 <= i< k : A[0][i] op A[0][k] and forall i st k < i < x : A[0][i] op A[0][k], op==  <= or >= 
    /// arrays statements like 
    /// 1. x:= 10; k := 0
    /// 2. while (k < x-1)
    ///    {
    ///         if (k<5 && A[k]>0)
    ///             A[k+1] := A[k]
    ///         else
    ///             A[k+1] := 0
    ///             
    ///         k++;
    ///    }
    /// we expect to infer pre-fix predicate at 3.
    ///
    /// 3. assert (forall i st 0 <= i < k : A[i] = 0)
    /// </summary>
    public class GDCandUFSTheory : CDom, IDomain
    {
        #region IDomain Members

        //returns bottom object of this class (no constraints added in constructor)
        public CDomElem GetBottom() => new GDCandUFSElement(AbstractElementUtils.GetFalse() as GDCandUFSAtomicElement);

        //returns top object of this class (no constraints added in constructor)
        //this represents the original program
        public CDomElem GetTop() => new GDCandUFSElement(AbstractElementUtils.GetTrue() as GDCandUFSAtomicElement);

        //we need to write our own parsers to add primitive predicates 
        public CDomElem Parse(string p)
        {
            var expr = ExpressionParser.GetInstance().Parse(p);
            // Constant booleans are caught before ParseExpr, so a constant true or false never
            // becomes a guarded element and instead maps to the domain's extremes.
            if (expr is ConstantExpr<bool>)
            {
                if ((expr as ConstantExpr<bool>).Value)
                {
                    // A constant true adds no constraint, so it is the most-permissive element.
                    // Each call builds a new element.
                    return GetTop();
                }
                else
                {
                    // A constant false admits no state, so it gives the empty element.
                    return GetBottom();
                }
            }
            else
            {
                // Every non-constant expression is handed to the element's own parser, which
                // builds the guarded predicates from it.
                return GDCandUFSElement.ParseExpr(expr);
            }
        }

        #endregion
    }
}
