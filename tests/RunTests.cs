using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.Paths;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;
using Xunit;
using Path = System.IO.Path;

namespace Tests
{
    public class RunTests
    {
        static readonly string Root = findRoot();
        static readonly string Examples = Path.Combine(Root, "BELRETIX.Belrifen.Belrifen/examples");
        static readonly string ClDir = Path.Combine(Root, "stubs/Phoenix/cl");

        /// <summary>
        /// The README's start command on the shipped example, answering Enter and then n: the
        /// template program with its hole, the one solution with a test, and the files left.
        /// </summary>
        [Fact]
        public void RunSynthesizesTheExampleAndLeavesItsFiles()
        {
            string temp = Directory.CreateTempSubdirectory("run").FullName;
            string output = run("\nn\n", Path.Combine(Examples, "add-inv.c"), "/T", temp, "/P", ClDir);
            Assert.Contains("\t_x := U0:-1\n", output);
            Assert.Contains("Solution: U0:-1 -> {-(_x,_y)}\n\tHoles: U0 is _templ_0\n\tTests: ", output);
            Assert.DoesNotContain("Tests: (none)", output);
            Assert.Single(output.Split("Solution: ").Skip(1));
            Assert.Contains("OK. Left files alone:", output);
            Assert.Contains("{-(_x,_y)}", File.ReadAllText(Path.Combine(temp, "add-inv.c.phx.soln")));
            Assert.True(File.Exists(Path.Combine(temp, "add-inv.c.phx.stats")));

            // With the hole on one side only, the other side fails its assertion whatever the
            // hole holds: the run ends with no solution.
            File.WriteAllText(Path.Combine(temp, "one-side.c"), File.ReadAllText(Path.Combine(Examples, "branch-inv.c"))
                .Replace("x = x + 1; else x = x + 2;\nx = TEMPLATE(0);", "x = TEMPLATE(0); else x = x + 2;"));
            output = run("\nn\n", Path.Combine(temp, "one-side.c"), "/T", temp, "/P", ClDir);
            Assert.Contains("Success.", output);
            Assert.DoesNotContain("Solution: ", output);
            Directory.Delete(temp, true);
        }

        [Fact]
        public void RunReportsBadArguments()
        {
            string temp = Directory.CreateTempSubdirectory("run").FullName;
            Assert.Contains("Scaffold read failed.", run("", Path.Combine(temp, "missing.c"), "/T", temp));
            Assert.Contains("Invalid argument: /T", run("", "add-inv.c", "/T"));
            Assert.Contains("Does not end in .c", run("", Path.Combine(Examples, "add-inv.txt"), "/T", temp));
            Directory.Delete(temp, true);
        }

        /// <summary>
        /// _paras_params is read and dropped, its assumptions follow the entry nop, the inputs are
        /// the assumptions' variables, and a template hole becomes x := U; without parameters the
        /// mode stays 0, a _hole_ variable is a hole too, and a guard on one becomes the predicate
        /// unknown after the marker nop at the top of its loop header.
        /// </summary>
        [Fact]
        public void SanitizeReadsParametersAndLabelsHoles()
        {
            string phx;
            Program program = compile(File.ReadAllText(Path.Combine(Examples, "branch-inv.c")), out phx);
            Procedure main = null;
            PathBased.SMTConstraintData data = default(PathBased.SMTConstraintData);
            PathBased.sanitizeProgramAndGetParams(program, false, ref main, ref data);
            Assert.Equal(ConstraintMode.ASSISTEDMANUAL, data.Mode);
            Assert.Same(main, Assert.Single(program.Procedures));
            Assert.Same(main, program.MainProcedure);
            Assert.Equal(new[] { "NOP (PROCBEGIN)", "CALL _PARAS_ASSUME (>(_y,0))", "CALL _PARAS_ASSUME (<(_y,3))" },
                main.EntryBlock.Statements.Take(3).Select(s => s.ToString()));
            Assert.Equal(new[] { "_const_1", "_const_2", "_x", "_y" }, data.Inputs.Select(v => v.Name).OrderBy(n => n));
            Assert.Contains(main.BasicBlocks.SelectMany(b => b.Statements), s => s.ToString() == "_x := " + data.Holes["_templ_0"]);

            Directory.Delete(Path.GetDirectoryName(phx), true);
            program = compile("int main() { int x, hole_1, hole_2; while (hole_2) x = hole_1; return 0; }", out phx);
            data = default(PathBased.SMTConstraintData);
            PathBased.sanitizeProgramAndGetParams(program, false, ref main, ref data);
            Assert.Equal(0, (int)data.Mode);
            BasicBlock header = Assert.Single(main.BasicBlocks, b => b.IsHeader);
            Assert.Equal(new[] { "NOP (" + FrontEndParams.UnknownConditionalNOPMarker + ")", "IF (" + data.Holes["_hole_2"] + ")" },
                header.Statements.Select(s => s.ToString().Split('\n')[0]));
            Assert.IsType<UnknownRelationalExpression>(data.Holes["_hole_2"]);
            Assert.Equal("_x := " + data.Holes["_hole_1"], Assert.Single(header.Statements[1].AsConditionalStmt.TrueSuccessor.Statements).ToString());
            Directory.Delete(Path.GetDirectoryName(phx), true);

            // y = x++ copies x into a temporary before x changes; y must read the copy.
            program = compile("int main() { int x, y; y = x++; return y; }", out phx);
            PathBased.sanitizeProgramAndGetParams(program, false, ref main, ref data);
            string[] body = main.BasicBlocks.SelectMany(b => b.Statements).Select(s => s.ToString()).ToArray();
            Assert.Contains("_x := +(_x,1)", body);
            Assert.Contains(body, s => s.StartsWith("_y := tmp_"));
            Directory.Delete(Path.GetDirectoryName(phx), true);
        }

        /// <summary>
        /// On the branch example the first path leaves two solutions (x - 1 and x - y). Asked for
        /// one, a further path narrows them to x - y, whose tests, one per explored path, are
        /// inputs that satisfy the assumptions and take each side of the branch.
        /// </summary>
        [Fact]
        public void FurtherPathsNarrowTheSolutionsAndTestsFollowThem()
        {
            string phx;
            Program program = compile(File.ReadAllText(Path.Combine(Examples, "branch-inv.c")), out phx);
            Procedure main = null;
            PathBased.SMTConstraintData data = default(PathBased.SMTConstraintData);
            PathBased.sanitizeProgramAndGetParams(program, false, ref main, ref data);
            Assert.Equal(2, PathBased.Invert(program, phx, true, true, 1, 10, 2, 200, true, false, false, data, false, 2, 4).Count);

            SolutionWithTest only = Assert.Single(PathBased.Invert(program, phx, true, true, 2, 10, 2, 200, true, false, false, data, false, 1, 4));
            Assert.Equal("-(_x,_y)", only.Solution.Map.Values.Single().Single().ToString());
            List<Dictionary<string, int>> tests = only.Tests.ConvertAll(t => t.ToString().Split(", ").Select(kv => kv.Split(" -> "))
                .ToDictionary(kv => kv[0], kv => int.Parse(kv[1].Replace("(- ", "-").TrimEnd(')'))));
            Assert.Equal(new[] { 1, 2 }, tests.Select(t => t["_y:0"]).OrderBy(y => y));
            Assert.All(tests, t => Assert.True(t["_x:0"] == t["_const_1:0"] && t["_y:0"] == t["_const_2:0"]));
            Directory.Delete(Path.GetDirectoryName(phx), true);
        }

        /// <summary>
        /// A loop whose guard unknown has a single candidate: there are no other guards to
        /// exclude, and the solution takes that guard with its rank, x - 1.
        /// </summary>
        [Fact]
        public void SolverRanksALoopWhoseGuardHasOneCandidate()
        {
            ExpressionFactory ef = ExpressionFactory.GetInstance();
            Loop loop = new Loop((UnknownRelationalExpression)ef.GetUnknownPredicate(901), (UnknownExpression)ef.GetUnknownExpression(902),
                (UnknownRelationalExpression)ef.GetUnknownPredicate(903));
            Cnstr c = Cnstr.parseCnstr(new GDCandUFSTheory(), "(((_x:0 > 0) && (! U901:0)) => (_x:0 <= 0))", 0, Cnstr.Type.SAFETY);
            string file = Path.GetTempFileName();
            CnstrSolver solver = new CnstrSolver(new VCSemantics(file, "loop", new CnstrSet(new List<Cnstr> { c }, new List<Loop> { loop }),
                new List<IAbstractElement> { GDCandUFSElement.ParseExpr(ExpressionParser.GetInstance().Parse("(_x > 0)")) },
                new Map<Expr, Types>(), new Map<Unknown, Set<Fact>>()));
            solver.SingleThreaded = true;
            solver.CnstrArithInterpretThreshold = int.MaxValue;
            long rednTime, solvTime, numClauses;
            Solution s = Assert.Single(solver.Solve(int.MaxValue, out rednTime, out solvTime, out numClauses));
            Assert.Equal("U901:-1 -> {>(_x,0)}; U902:-1 -> {-(_x,1)}", s.ToString());
            File.Delete(file);
            File.Delete(file + ".vc");
        }

        static string findRoot()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Belrifen.slnx"))) root = Path.GetDirectoryName(root);
            return root;
        }

        /// <summary>
        /// Runs the Run program with the cl stand-in's folder on PATH; returns stdout and stderr.
        /// </summary>
        static string run(string stdin, params string[] args)
        {
            string config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
            ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(Root, "BELRETIX.Belrifen.Belrifen/bin", config, "net10.0/Run.dll"));
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.Environment["PATH"] = ClDir + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write(stdin);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Compiles the source with the cl stand-in and the plug-in, and enters its procedures'
        /// types in the symbol table as Synthesizer does.
        /// </summary>
        static Program compile(string source, out string phx)
        {
            string dir = Directory.CreateTempSubdirectory("pb").FullName;
            File.WriteAllText(Path.Combine(dir, "s.c"), source);
            ProcessStartInfo cl = new ProcessStartInfo(Path.Combine(ClDir, "cl")) { WorkingDirectory = dir, RedirectStandardOutput = true };
            cl.ArgumentList.Add("-d2plugin:" + Path.Combine(AppContext.BaseDirectory, "PhxPlugin.dll"));
            cl.ArgumentList.Add("s.c");
            using (Process p = Process.Start(cl))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            Program program = DumpToFile.Deserialize(phx = Path.Combine(dir, "s.c.phx"));
            SymbolTable st = SymbolTable.GetInstance();
            foreach (Procedure q in program.Procedures)
                if (!st.ContainsTableForProc(q.Name)) st.AddProcEntry(q.Name, q.Types);
                else foreach (KeyValuePair<Expr, ProgramType> t in q.Types) st.GetTableForProc(q.Name).TryAdd(t.Key, t.Value);
            return program;
        }
    }
}
