/*
 * Drives the path-walking ants over small hand-built control-flow graphs and checks the facts,
 * assertions and versions they collect. Helpers build the pieces from the shared singleton
 * factories. V parses text and turns names like x:1 into versioned variables, Fct wraps such an
 * expression as a fact, and Block and If wire statements and successors into basic blocks. Walk
 * steps each ant until it reaches the end or takes 100 steps, and queues every ant that a step
 * forks, so each fork is walked after the ant that made it. The tests compare the collected facts
 * as ordered lists, so the order the walk produces matters.
 */
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.Paths;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;
using Xunit;

// The program's factories, symbol table and provers are process-wide singletons, so the test
// classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class AntsTests
    {
        static ExpressionFactory F { get { return ExpressionFactory.GetInstance(); } }
        static StatementFactory S { get { return StatementFactory.GetInstance(); } }
        /// <summary>
        /// X and Y are taken from the factory once and shared by both tests, so both procedures
        /// declare the same two variables.
        /// </summary>
        static Variable X = (Variable)F.GetVariable("x"), Y = (Variable)F.GetVariable("y");

        /// <summary>Parses text with versioned names such as x:1.</summary>
        static Expr V(string s) { return ExprGetter.changeToVersionedVars(ExpressionParser.GetInstance().Parse(s)); }
        /// <summary>
        /// The text is versioned before it becomes a domain element, so expected facts carry the
        /// same x:0 and x:1 names an ant records.
        /// </summary>
        static Fact Fct(string s) { return Fact.GetFact(GDCandUFSElement.ParseExpr(V(s))); }
        /// <summary>
        /// The argument goes in as a string constant, the form in which assume and assert calls
        /// carry their predicate text.
        /// </summary>
        static Statement Call(string name, string arg) { return S.GetCallStatement(name, new List<Expr> { F.GetConstant(arg) }, null); }
        static Statement Set(Variable v, int c) { return S.GetAssignmentStatement(v, F.GetConstant(c)); }

        static BasicBlock Block(Procedure p, BasicBlock next, params Statement[] stmts)
        {
            BasicBlock b = new BasicBlock(p);
            foreach (Statement s in stmts) b.AddStatement(s);
            if (next != null) b.AddSuccessor(next);
            return b;
        }

        /// <summary>
        /// Both targets are also added as successors of from, so the block's successor list agrees
        /// with the statement's true and false targets; the caller still appends the returned
        /// statement to from.
        /// </summary>
        static Statement If(string pred, BasicBlock from, BasicBlock t, BasicBlock f)
        {
            ConditionalStatement cs = S.GetConditionalStatement(ExpressionParser.GetInstance().Parse(pred).AsPredicate).AsConditionalStmt;
            cs.TrueSuccessor = t; cs.FalseSuccessor = f;
            from.AddSuccessor(t); from.AddSuccessor(f);
            return cs;
        }

        /// <summary>Walks the ant and every ant it forks; returns those that reached the end, in order.</summary>
        static List<Ants> Walk(Ants ant)
        {
            List<Ants> todo = new List<Ants> { ant }, done = new List<Ants>();
            // Iterating by index lets forks appended during the loop be walked in the same pass;
            // one fork at the first ant's branch gives done = [walked ant, fork].
            for (int i = 0; i < todo.Count; i++)
            {
                Ants a = todo[i], forked;
                // The 100-step cap keeps an endless walk from hanging the test; an ant stopped by
                // it is left out of the result.
                while (!a.ReachedEnd && a.Steps < 100) { a.TakeStep(out forked); if (forked != null) todo.Add(forked); }
                if (a.ReachedEnd) done.Add(a);
            }
            return done;
        }

        [Fact]
        public void StraightLineCollectsFactsAssertsAndVersions()
        {
            Procedure p = new Procedure("_main", new Program(), new List<Variable> { X, Y }, new List<Variable>());
            BasicBlock exit = Block(p, null);
            // The assumption text ends in a NUL character, yet the fact expected from it is still
            // (x:0 > 0).
            p.EntryBlock = Block(p, exit, S.GetNopStatement(FrontEndParams.MAGICBEGINNING),
                Call(FrontEndParams.StmtAssumeName, "(x > 0)\0"),
                S.GetAssignmentStatement(X, V("(x + 1)")),
                Call(FrontEndParams.StmtAssertName, "((x > 1) && (y == 0))"));

            Ants ant = Assert.Single(Walk(new Ants(new AntPosition(p.EntryBlock))));
            // The assumption is read at version 0, and the assignment records x:1 == x:0 + 1,
            // moving x to version 1.
            Assert.Equal(new List<Fact> { Fct("(x:0 > 0)"), Fct("(x:1 == (x:0 + 1))") }, ant.Facts);
            // The assertion is split into its two conjuncts and versioned where it is reached: x
            // at 1, y still at 0.
            Assert.Equal(new List<Expr> { V("(x:1 > 1)"), V("(y:0 == 0)") }, ant.Assert);
            // Four steps for the four statements, the leading nop included.
            Assert.Equal(4, ant.Steps);
            // The barrier brings y up to x's version 1; a second one adds nothing.
            Assert.Equal(1, ant.createVersionBarrier());
            Assert.Equal(1, ant.createVersionBarrier());
            // Only the first barrier appended a fact, so exactly one fact follows the two
            // collected on the path.
            Assert.Equal(Fct("(y:1 == y:0)"), Assert.Single(ant.Facts.GetRange(2, ant.Facts.Count - 2)));
        }

        [Fact]
        public void ConditionalForksIntoFeasibleSidesAndPrunesTheInfeasibleOne()
        {
            Procedure p = new Procedure("_main", new Program(), new List<Variable> { X, Y }, new List<Variable>());
            // mid and exit start empty; their statements and successors are added once the blocks
            // that jump to them exist.
            BasicBlock exit = Block(p, null), mid = Block(p, null), entry = Block(p, null, Call(FrontEndParams.StmtAssumeName, "(x > 0)"));
            // x < 0 cannot hold after the assumption: only its false side is taken, without a fork.
            entry.AddStatement(If("(x < 0)", entry, Block(p, mid, Set(Y, 3)), mid));
            // Neither side of x > 5 is ruled out by x > 0, so the ant forks here.
            mid.AddStatement(If("(x > 5)", mid, Block(p, exit, Set(Y, 1)), Block(p, exit, Set(Y, 2))));
            p.EntryBlock = entry;

            List<Ants> ants = Walk(new Ants(new AntPosition(entry)));
            // The process-wide Z3 prover is released right after the walk, before any assertion
            // can throw and skip the release.
            Z3TheoremProver.ReleaseInstanceIfHolding();
            Assert.Equal(2, ants.Count);
            // The walked ant keeps the false side, the forked one takes the true side.
            Assert.Equal(new List<Fact> { Fct("(x:0 > 0)"), Fct("(! (x:0 < 0))"), Fct("(! (x:0 > 5))"), Fct("(y:1 == 2)") }, ants[0].Facts);
            Assert.Equal(new List<Fact> { Fct("(x:0 > 0)"), Fct("(! (x:0 < 0))"), Fct("(x:0 > 5)"), Fct("(y:1 == 1)") }, ants[1].Facts);
        }
    }
}
