using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    /// <summary>
    /// Rewriting of predicates before they enter the domain; their types are in SymbolTable.
    /// </summary>
    public static class QuantifiedCG
    {
        private static Dictionary<Expr, Expr> products = new Dictionary<Expr, Expr>();

        /// <summary>
        /// Replaces each product without a constant factor, which linear arithmetic cannot hold, by
        /// a fresh variable; equal products get the same variable.
        /// </summary>
        public static Expr cleanupMult(Expr e)
        {
            CompoundExpression ce = e as CompoundExpression;
            if (ce == null)
                return e;
            List<Expr> args = ce.Arguments.ConvertAll(cleanupMult);
            Expr ret = args.Where((a, i) => a != ce.Arguments[i]).Any() ? ExpressionFactory.GetInstance().GetCompoundExpr(ce.Operator, args) : ce;
            if (!(ce.Operator is MultiplyOperator) || args.Exists(a => a is ConstantExpr<int>))
                return ret;
            lock (products)
            {
                if (!products.ContainsKey(ret))
                    products[ret] = ExpressionFactory.GetInstance().GetFreshVariable();
                return products[ret];
            }
        }
    }
}
