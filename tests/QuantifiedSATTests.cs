/*
 * Solves small constraint formulas over template constants with QuantifiedSAT, and checks the
 * bit-blasting route through a z3 executable on PATH. The theory solves one formula in three ways;
 * each must give a model that satisfies it and then report unsatisfiable once a further clause is
 * added. The second test converts a bit-vector script to DIMACS with SMTLibToSAT, solves it with
 * z3 -dimacs and maps the answer back into a model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;
using BELRETIX.Belrifen.Domains.QuantifiedDomain.Linear;
using Xunit;
using Range = BELRETIX.Belrifen.Domains.QuantifiedDomain.Range;

namespace Tests
{
    public class QuantifiedSATTests
    {
        static Variable V(string name) { return (Variable)ExpressionFactory.GetInstance().GetVariable(name); }

        /// <summary>
        /// The clause is one linear expression, the sum of the terms, compared against 0 in the way
        /// its type says.
        /// </summary>
        static Clause Atom(Clause.ClauseType type, params Term[] terms) { return new Clause(new Expression(new List<Term>(terms)), type); }

        static string RunZ3(string args)
        {
            // z3 is found on PATH; the read returns once z3 closes its output.
            Process z3 = Process.Start(new ProcessStartInfo("z3", args) { RedirectStandardOutput = true, UseShellExecute = false });
            return z3.StandardOutput.ReadToEnd();
        }

        // c1*c2 - 6 == 0 and c1 - c2 - 1 >= 0 over c1, c2 in [-7, 7]; adding c2 - 3 >= 0 makes it unsatisfiable.
        [Theory]
        [InlineData(false, false)] // z3 reads the SMT-LIB script
        [InlineData(true, false)]  // bit-blasted, z3 reads the DIMACS file
        [InlineData(true, true)]   // bit-blasted, solved in process through the Z3 stand-in
        public void SolvesTemplateConstantsOrReportsUnsatisfiable(bool manual, bool internalSolver)
        {
            QuantifiedSAT qsat = new QuantifiedSAT(1, new Dictionary<string, List<Variable>> { { "main", new List<Variable> { V("x") } } },
                new Dictionary<string, List<TemplateParameters>>(), 1, 1, new ExpressionElement(true));
            // SetBitLimits is not public, so it is called by reflection; the BVSIZE checked below
            // equals the last of these limits, 10.
            typeof(QuantifiedSAT).GetMethod("SetBitLimits", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(qsat, new object[] { 4, 5, 10 });
            qsat.ClobberCNFFile = true;
            qsat.DoManualConversionToSAT = manual;
            qsat.UseInternalizedSATSolver = internalSolver;
            Variable c1 = V("c1"), c2 = V("c2");
            Formula f = new Formula();
            f.RangeConstraints.Add(c1, new Range(-7, 7));
            f.RangeConstraints.Add(c2, new Range(-7, 7));
            // c1*c2 = 6 with c1 > c2 inside [-7, 7] holds for 3,2 or 6,1 or -2,-3 or -1,-6, so
            // only the product and the order are checked.
            f.addSatClause(Atom(Clause.ClauseType.Equality, new Term(1, new List<Variable> { c1, c2 }), new Term(-6)));
            f.addSatClause(Atom(Clause.ClauseType.GreaterEqual, new Term(1, c1), new Term(-1, c2), new Term(-1)));
            string prefix = Path.Combine(Path.GetTempPath(), "qsat" + manual + internalSolver);

            Dictionary<string, int> s = qsat.generateSatisfyingAssignment(f, prefix, 0);
            Assert.Equal(6, s["c1"] * s["c2"]);
            Assert.True(s["c1"] > s["c2"] && Math.Abs(s["c1"]) <= 7 && Math.Abs(s["c2"]) <= 7);
            Assert.Equal(10, s["BVSIZE"]);

            // With c2 >= 3 and c1 > c2, c1 is at least 4 and the product at least 12, so 6 is out
            // of reach.
            f.addSatClause(Atom(Clause.ClauseType.GreaterEqual, new Term(1, c2), new Term(-3)));
            Exception e = Assert.ThrowsAny<Exception>(() => qsat.generateSatisfyingAssignment(f, prefix, 0));
            // The exception's type is checked by name only.
            Assert.Equal("Unsatisfiable", e.GetType().Name);
        }

        // 3x = -6 at 4 bits holds only for x = -2, the pattern 14; x >= 0 as well holds for none.
        [Fact]
        public void BitBlastsToCnfWithTheKnownModel()
        {
            SMTLibToSAT toSat = new SMTLibToSAT(false);
            // Modulo 16, 3 * 14 = 42 = 32 + 10, and 3 is odd, so 14 is the only x.
            List<string> script = new List<string> { "(declare-fun x () (_ BitVec 4))", "(assert (= (bvmul (_ bv3 4) x) (_ bv10 4)))" };
            string cnf = Path.Combine(Path.GetTempPath(), "qsat-known.cnf");
            File.WriteAllLines(cnf, toSat.Convert(script));
            // PostProcessOutput maps z3's DIMACS answer back onto x's four bits and prints the
            // model with Windows line endings.
            Assert.Equal("partitions:\r\n*0 {x} -> (14:bv(4))\r\nfunction interpretations:\r\nsat", toSat.PostProcessOutput(RunZ3("-dimacs " + cnf)));

            script.Add("(assert (bvsge x (_ bv0 4)))");
            File.WriteAllLines(cnf, toSat.Convert(script));
            // 14 is negative as a signed 4-bit value, so x >= 0 leaves no model.
            Assert.Equal("unsat", toSat.PostProcessOutput(RunZ3("-dimacs " + cnf)));
        }
    }
}
