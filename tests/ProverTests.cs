/*
 * Exercises two theorem provers. The Z3 prover is checked for implication, satisfiability and
 * models over versioned integer facts, and BooleanProver for solution counting over propositional
 * formulas. Facts turns predicate strings into the conjunctive form the provers take, keeping
 * names such as _x:0 versioned. The Z3 prover is a process-wide instance, so it is released in a
 * finally block even when an assertion fails.
 */
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.Paths;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;
using Microsoft.Z3;
using Xunit;

namespace Tests
{
    public class ProverTests
    {
        /// <summary>The conjunction of versioned facts such as "(x:0 > 5)", as the paths hand it to the prover.</summary>
        static ConjunctiveFact Facts(params string[] preds)
        {
            // Each predicate is parsed, versioned and made a domain element; the list is merged
            // into one element with no quantified parts.
            List<IAbstractElement> elems = preds.Select(p => GDCandUFSElement.ParseExpr(
                ExprGetter.changeToVersionedVars(ExpressionParser.GetInstance().Parse(p))) as IAbstractElement).ToList();
            return new ConjunctiveFact(AbstractElementUtils.constructCDomElem(elems), new List<Quantified>());
        }

        [Fact]
        public void Z3ProverDecidesImplicationsAndGivesModels()
        {
            TheoremProver prover = Z3TheoremProver.GetInstance();
            try
            {
                // x > 5 and y == x imply y > 0, but x > 0 does not imply x > 5.
                Assert.True(prover.CheckImplication(Facts("(_x:0 > 5)", "(_y:0 == _x:0)"), Facts("(_y:0 > 0)")));
                Assert.False(prover.CheckImplication(Facts("(_x:0 > 0)"), Facts("(_x:0 > 5)")));

                Model model;
                // 5 < x < 7 has only the integer model x = 6, which TestCase prints for the listed
                // input variable.
                Assert.True(prover.GetSAT(Facts("(_x:0 > 5)", "(_x:0 < 7)"), out model));
                TestCase test = new TestCase(model, new HybridSet<Variable>(new List<Variable> { (Variable)ExpressionFactory.GetInstance().GetVariable("_x") }));
                Assert.Equal("_x:0 -> 6", test.ToString());
                // 5 < x < 6 has no integer solution, so GetSAT returns false.
                Assert.False(prover.GetSAT(Facts("(_x:0 > 5)", "(_x:0 < 6)"), out model));
            }
            finally { Z3TheoremProver.ReleaseInstanceIfHolding(); }
        }

        [Fact]
        public void BooleanProverEnumeratesDistinctSolutions()
        {
            ExpressionParser parser = ExpressionParser.GetInstance();
            List<Dictionary<Variable, bool>> sols;
            Set<Expr> vcs = new HybridSet<Expr>(new List<Expr> { parser.Parse("(_a || _b)") });
            // a || b holds in three of the four assignments, well under the limit of 10.
            Assert.Equal(3, BooleanProver.GetInstance().GetAtmostKSols(vcs, 10, out sols));
            // Each solution is keyed by its values in variable-name order, so the three must be
            // distinct assignments.
            Assert.Equal(3, sols.Select(s => string.Join(",", s.OrderBy(kv => kv.Key.Name).Select(kv => kv.Value))).Distinct().Count());
            Assert.All(sols, s => Assert.Contains(true, s.Values));

            // A contradiction has no solutions, giving 0.
            Assert.Equal(0, BooleanProver.GetInstance().GetAtmostKSols(new HybridSet<Expr>(new List<Expr> { parser.Parse("(_a && (! _a))") }), 10, out sols));

            // An unsatisfiable partial check leaves no constraints behind for the next check.
            Assert.Throws<BELRETIX.Belrifen.Domains.QuantifiedDomain.UnsatisfiableException>(() => BooleanProver.GetInstance().CheckPartial(
                new HybridSet<Expr>(new List<Expr> { parser.Parse("(_a && (! _a))") })));
            Assert.True(BooleanProver.GetInstance().CheckSAT(new HybridSet<Expr>(new List<Expr> { parser.Parse("(_a || _b)") })));
        }
    }
}
