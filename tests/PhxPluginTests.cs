/*
 * Compiles a small C program with the repository's cl tool and the PhxPlugin plug-in, then reads
 * back the program the plug-in serialized to t.c.phx. The console output must report the one
 * function that could not be converted. The deserialized program is checked for its single
 * procedure, its locals and types, and the shape of its control-flow graph: the loop guard, the
 * nested if, the assertion call and the return assignment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;
using Xunit;

namespace Tests
{
    public class PhxPluginTests
    {
        /// <summary>
        /// main has a loop with a nested branch and an assertion; shift uses its parameter as the
        /// shift amount.
        /// </summary>
        const string Source = @"#define N 3
int main() {
  int a[N];
  int i, s;
  s = 0;
  for (i = 0; i < N; i++)
    if (a[i] > 0)
      s = s + a[i];
  PARAS_ASSERT(""( _s >= 0 )"");
  return s;
}
int shift(int y) { int x; x = 8 >> y; return x; }
";

        /// <summary>
        /// Runs the cl stand-in with the plug-in as Synthesizer does: main becomes a procedure in
        /// t.c.phx, and shift, whose shift amount is no constant, is discarded.
        /// </summary>
        [Fact]
        public void ClWithPluginWritesEachConvertibleFunction()
        {
            string dir = Directory.CreateTempSubdirectory("phx").FullName;
            File.WriteAllText(Path.Combine(dir, "t.c"), Source);
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Belrifen.slnx"))) root = Path.GetDirectoryName(root);
            ProcessStartInfo cl = new ProcessStartInfo(Path.Combine(root, "stubs/Phoenix/cl/cl")) { WorkingDirectory = dir, RedirectStandardOutput = true };
            // The plug-in is loaded from the test output folder, so PhxPlugin.dll has to be there.
            cl.ArgumentList.Add("-d2plugin:" + Path.Combine(AppContext.BaseDirectory, "PhxPlugin.dll"));
            cl.ArgumentList.Add("-d2assertbreak");
            cl.ArgumentList.Add("t.c");
            string output;
            using (Process p = Process.Start(cl))
            {
                // Standard output is read to the end before waiting, so a full pipe cannot block
                // the child process.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            Assert.Contains("_shift: Discarded", output);

            Program program = DumpToFile.Deserialize(Path.Combine(dir, "t.c.phx"));
            Procedure main = Assert.Single(program.Procedures);
            Assert.Equal("_main", main.Name);
            Assert.Equal(new[] { "_a", "_i", "_s" }, main.LocalVariables.Select(v => v.Name));
            Assert.Equal(ProgramType.Array, main.Types.Single(t => t.Key.ToString() == "_a").Value);

            List<ConditionalStatement> ifs = main.BasicBlocks.SelectMany(b => b.Statements).OfType<ConditionalStatement>().ToList();
            // Predicates print in prefix form, with N already replaced by 3; each read of a[i] is
            // a dereference of a temporary.
            Assert.Equal(new[] { "<(_i,3)", ">(*(tmp_3),0)" }, ifs.Select(c => c.Predicate.ToString()));
            // The loop guard's true side is the body holding the nested if, and its false side is
            // the code after the loop.
            BasicBlock body = ifs[0].TrueSuccessor, after = ifs[0].FalseSuccessor;
            Assert.Contains(ifs[1], body.Statements);
            Assert.Equal("_s := +(_s,*(tmp_6))", ifs[1].TrueSuccessor.Statements.Last().ToString());
            // When a[i] > 0 is false, the block only increments i.
            Assert.Equal("_i := +(_i,1)", Assert.Single(ifs[1].FalseSuccessor.Statements).ToString());
            Assert.Equal(new[] { "CALL _PARAS_ASSERT (( _s >= 0 ))", "_main_RET := _s" }, after.Statements.Select(s => s.ToString()));
            // The assertion's text reaches the call unchanged, as a string constant.
            Assert.Equal("( _s >= 0 )", ((ConstantExpr<string>)((CallStatement)after.Statements[0]).Arguments[0]).Value);
            Assert.Same(main.ExitBlock, Assert.Single(after.Successors));
            Directory.Delete(dir, true);
        }
    }
}
