/*
 * Checks two parts of the quantified domain: Coefficient arithmetic over symbolic constants, and
 * the parsing of constraint text into Cnstr and CnstrSet objects. Plus builds v + n by adding a
 * constant coefficient to a variable one, and the first test multiplies, concretizes and cancels
 * such sums. The second test parses one implication directly and then a file through readFromFile,
 * checking the IDs, the types and the unknowns on each side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.Paths;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;
using Xunit;

namespace Tests
{
    public class DomainsTests
    {
        static Variable V(string name) { return (Variable)ExpressionFactory.GetInstance().GetVariable(name); }

        static Coefficient Plus(Variable v, int n)
        {
            Coefficient c = new Coefficient(v);
            c.Add(new Coefficient(n));
            return c;
        }

        [Fact]
        public void CoefficientMultipliesOutCancelsAndConcretizes()
        {
            Variable c1 = V("c1"), c2 = V("c2");
            // (c1 + 2) * (c2 - 1) = c1.c2 - c1 + 2.c2 - 2
            Coefficient p = Plus(c1, 2).MultiplyWith(Plus(c2, -1));
            Assert.False(p.IsKnown);
            // The constant part of the product is 2 * -1 = -2.
            Assert.Equal(-2, p.IntValue);
            Assert.Equal(3, p.VarValue.Count);
            // Products compare equal whatever the operand order, so c2.c1 and c1.c2 are the same
            // term.
            Assert.True(new Coefficient(c2).MultiplyWith(new Coefficient(c1)).SyntacticallyEquals(
                new Coefficient(c1).MultiplyWith(new Coefficient(c2))));

            // With c1 = 3 and c2 = 4: 12 - 3 + 8 - 2 = 15.
            Assert.Equal(15, p.Concretize(new Dictionary<Variable, int> { { c1, 3 }, { c2, 4 } }).IntValue);
            // Fixing only c1 = 3 gives 3.c2 - 3 + 2.c2 - 2 = 5.c2 - 5, which is still unknown.
            Coefficient partial = p.Concretize(new Dictionary<Variable, int> { { c1, 3 } });
            Assert.Equal("(5.c2+-5)", partial.ToString());
            // The unknown part is turned into a constraint that it be non-negative.
            Assert.Equal("-5 +5.c2 >= 0", partial.getExpressionFromUnknown().ToString());

            // Adding a negated clone cancels every term of p, while the clone itself stays
            // unknown.
            Coefficient minus = p.Clone();
            minus.Negate();
            p.Add(minus);
            Assert.True(p.IsKnown);
            Assert.Equal("0", p.ToString());
            Assert.False(minus.IsKnown);
        }

        [Fact]
        public void ConstraintLinesParseIntoImplicationsOverUnknowns()
        {
            CDom dom = new GDCandUFSTheory();
            // U1 appears at version 0 on the left and version 1 on the right; the 7 passed in
            // becomes the constraint's ID.
            Cnstr c = Cnstr.parseCnstr(dom, "((U1:0 && (_x:0 >= 0)) => ((_x:1 == (_x:0 + 1)) && U1:1))", 7, Cnstr.Type.SAFETY);
            Assert.Equal(7, c.ID);
            Assert.Equal(new[] { ExpressionFactory.GetInstance().GetUnknownPredicate(1, 0) }, c.Lhs.Unknowns);
            Assert.Equal(new[] { ExpressionFactory.GetInstance().GetUnknownPredicate(1, 1) }, c.Rhs.Unknowns);
            // A formula without => is rejected.
            Assert.Equal("Not an implication", Assert.Throws<Exception>(() => Cnstr.parseCnstr(dom, "(_x:0 >= 0)", 0, Cnstr.Type.SAFETY)).Message);

            string file = System.IO.Path.GetTempFileName();
            // The file holds a comment line, a backslash continuation across an empty line, a line
            // of a third kind, and a liveness line.
            File.WriteAllLines(file, new[] {
                "% comment",
                "safety() -> ((_x:0 >= 0) => \\",
                "",
                "   U2:1)",
                "other() -> ignored",
                "liveness(n) -> (U2:1 => (_x:1 > 0))" });
            CnstrSet set = CnstrSet.readFromFile(dom, file);
            File.Delete(file);
            // Only the safety and liveness lines become constraints, numbered from 0 in file
            // order; the continued line is joined, so U2:1 ends up on the first constraint's right
            // side.
            Assert.Equal(2, set.Constraints.Count);
            Assert.Equal(new[] { 0, 1 }, set.Constraints.ConvertAll(k => k.ID));
            Assert.Equal(Cnstr.Type.LIVENESS, set.Constraints[1].TYPE);
            Assert.Contains(ExpressionFactory.GetInstance().GetUnknownPredicate(2, 1), set.Constraints[0].Rhs.Unknowns);
        }
    }
}
