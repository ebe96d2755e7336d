using System;
using System.Collections.Generic;
using Z3 = Microsoft.Z3;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public partial class QuantifiedSAT
    {
        /// <summary>
        /// Checks the CNF in process with Z3: each variable is a boolean constant and each clause
        /// the OR of its literals. On sat, model holds every variable of the clauses.
        /// </summary>
        private bool getModelFromInternalSolver(List<List<int>> clauses, out Dictionary<int, bool> model)
        {
            Z3.Context ctx = new Z3.Context(new Z3.Config());
            Dictionary<int, Z3.Term> vars = new Dictionary<int, Z3.Term>();
            foreach (List<int> clause in clauses)
            {
                Z3.Term[] literals = new Z3.Term[clause.Count];
                for (int i = 0; i < clause.Count; i++)
                {
                    int v = Math.Abs(clause[i]);
                    if (!vars.ContainsKey(v))
                        vars.Add(v, ctx.MkConst("b" + v, ctx.MkBoolSort()));
                    literals[i] = clause[i] > 0 ? vars[v] : ctx.MkNot(vars[v]);
                }
                ctx.AssertCnstr(ctx.MkOr(literals));
            }
            Z3.Model z3Model = null;
            model = new Dictionary<int, bool>();
            if (ctx.CheckAndGetModel(ref z3Model) != Z3.LBool.True)
                return false;
            foreach (int v in vars.Keys)
                model.Add(v, ctx.IsEq(z3Model.Eval(vars[v]), ctx.MkTrue()));
            return true;
        }
    }
}
