/*
 * Tests the core program data structures: the bracketed expression parser, binary serialization of
 * programs through DumpToFile, the set types, and variable versioning by ExprGetter. Expressions
 * come from the process-wide ExpressionFactory and OperatorsFactory, and the tests compare
 * expressions built in different places as equal. Each test builds its inputs in place, checks the
 * results and the error messages for bad input, and deletes the temporary files it makes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using BELRETIX.Belrifen.ProgramDS;
using Xunit;

namespace Tests
{
    public class ProgramDSTests
    {
        static ExpressionFactory F { get { return ExpressionFactory.GetInstance(); } }
        static OperatorsFactory Ops { get { return OperatorsFactory.GetInstance(); } }

        [Fact]
        public void ParserReadsBracketedFormulasAndRejectsMixedOperators()
        {
            ExpressionParser parser = ExpressionParser.GetInstance();
            // Every binary operation sits in its own brackets; [] is the array-read operator and
            // -2 is read as one constant.
            Expr e = parser.Parse("(((_a [] _k) == 0) && (_x <= -2))");
            CompoundExpression and = Assert.IsAssignableFrom<CompoundExpression>(e);
            Assert.Equal(Ops.AndOp, and.Operator);
            Assert.Equal(Ops.EqualsOp, ((CompoundExpression)and.Arguments[0]).Operator);
            Assert.Equal(F.GetConstant(-2), ((CompoundExpression)and.Arguments[1]).Arguments[1]);
            // Printing gives back the input text, and stray spaces before closing brackets parse
            // to the same expression.
            Assert.Equal("(((_a [] _k) == 0) && (_x <= -2))", parser.ToString(e));
            Assert.Equal(parser.ToString(e), parser.ToString(parser.Parse("(((_a [] _k) == 0 ) && (_x <= -2) )")));

            // Two different operators at one bracket level are rejected rather than given a
            // precedence; an unclosed bracket is an error too.
            Assert.Equal("Mismatched operator", Assert.Throws<Exception>(() => parser.Parse("(_a && _b || _c)")).Message);
            Assert.Equal("Not properly bracketted", Assert.Throws<Exception>(() => parser.Parse("(_a + _b")).Message);
        }

        [Fact]
        public void DumpToFileRoundTripsAProgramAndRefusesOthers()
        {
            Program program = new Program();
            Variable x = (Variable)F.GetVariable("_x");
            Procedure proc = new Procedure("_main", program, new List<Variable> { x }, new List<Variable>());
            // unwind gets no edges, so the round trip must also keep a block that no other block
            // reaches.
            BasicBlock entry = new BasicBlock(proc), exit = new BasicBlock(proc), unwind = new BasicBlock(proc);
            StatementFactory sf = StatementFactory.GetInstance();
            entry.AddStatement(sf.GetAssignmentStatement(x, F.GetCompoundExpr(Ops.AddOp, x, F.GetConstant(1))));
            entry.AddStatement(sf.GetCallStatement("_PARAS_ASSERT", new List<Expr> { F.GetConstant("(_x > 0)") }, null));
            entry.AddSuccessor(exit); exit.AddPredecessor(entry);
            proc.AddBlock(entry); proc.AddBlock(exit); proc.AddBlock(unwind);
            proc.EntryBlock = entry; proc.ExitBlock = exit; proc.UnwindBlock = unwind;
            program.AddProcedure(proc);

            string file = Path.GetTempFileName();
            DumpToFile.Serialize(program, file);
            Program back = DumpToFile.Deserialize(file);
            // The deserialized program is a separate object graph, so the comparison is by printed
            // form.
            Assert.Equal(program.ToString(), back.ToString());
            Assert.Equal(3, back.Procedures[0].BasicBlocks.Count);

            using (Stream s = File.Create(file))
                new BinaryFormatter().Serialize(s, new StringBuilder("not a program"));
            Assert.Throws<SerializationException>(() => DumpToFile.Deserialize(file));
            File.Delete(file);
            // Once the file is deleted, Deserialize reports it with a plain Exception carrying
            // this message.
            Assert.Equal("File does not exist.", Assert.Throws<Exception>(() => DumpToFile.Deserialize(file)).Message);
        }

        [Fact]
        public void SetAlgebraLeavesOperandsAndComparesByElements()
        {
            Variable a = (Variable)F.GetVariable("_a"), b = (Variable)F.GetVariable("_b"), c = (Variable)F.GetVariable("_c");
            Set<Variable> ab = new HybridSet<Variable>(new List<Variable> { a, b });
            Set<Variable> bc = new HybridSet<Variable>(new List<Variable> { b, c });
            // ab | bc is {a,b,c}, ab & bc is {b}, ab - bc is {a} and ab ^ bc is {a,c}; element
            // order does not affect equality.
            Assert.True(new HybridSet<Variable>(new List<Variable> { c, b, a }).Equals(ab | bc));
            Assert.True(new HybridSet<Variable>(new List<Variable> { b }).Equals(ab & bc));
            Assert.True(new HybridSet<Variable>(new List<Variable> { a }).Equals(ab - bc));
            Assert.True(new HybridSet<Variable>(new List<Variable> { a, c }).Equals(ab ^ bc));
            // The operators build new sets, so ab still holds its two elements.
            Assert.Equal(2, ab.Count);

            HybridSet untyped = new HybridSet(new List<Variable> { a, b });
            Assert.True(untyped.Equals(new HybridSet(new List<Variable> { b, a })));
            Assert.False(untyped.Equals(new HybridSet(new List<Variable> { b, c })));
            // {b, c} minus {a, b} leaves {c}.
            Assert.Equal(new List<Variable> { c }, ((ListSet)new ListSet(new List<Variable> { b, c }).Minus(untyped)).ToList<Variable>());
            // Adding an element already present returns false.
            Assert.False(untyped.Add(a));
        }

        [Fact]
        public void ExprGetterVersionsVariablesAndErasesUnknowns()
        {
            Expr e = ExpressionParser.GetInstance().Parse("(_x + _y)");
            Dictionary<Variable, int> versions = new Dictionary<Variable, int>();
            versions[(Variable)F.GetVariable("_x")] = 2;
            versions[(Variable)F.GetVariable("_y")] = 0;
            // Each variable is replaced by its versioned form from the map: _x:2 and _y:0.
            Expr versioned = ExprGetter.changeToVersionedVars(e, versions);
            Assert.Equal(F.GetCompoundExpr(Ops.AddOp, F.GetVersionedVariable("_x", 2), F.GetVersionedVariable("_y", 0)), versioned);
            // Versioning an already versioned expression throws, and so does a variable absent
            // from the map.
            Assert.Throws<Exception>(() => ExprGetter.changeToVersionedVars(versioned, versions));
            versions.Remove((Variable)F.GetVariable("_y"));
            Assert.Throws<KeyNotFoundException>(() => ExprGetter.changeToVersionedVars(e, versions));

            // Without a map, a name written as _x:3 becomes the variable _x at version 3.
            Assert.Equal(F.GetVersionedVariable("_x", 3), ExprGetter.changeToVersionedVars(F.GetVariable("_x:3")));
            // makeUnversioned turns unknown predicate 4 at version 1 into the plain unknown
            // expression 4, and it also undoes the versioning done above.
            Assert.Equal(F.GetUnknownExpression(4), ExprGetter.makeUnversioned(F.GetUnknownPredicate(4, 1)));
            Assert.Equal(e, ExprGetter.makeUnversioned(versioned));
        }
    }
}
