using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

using System.IO;

using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.Paths;

namespace BELRETIX.Belrifen.Belrifen
{
    /// <summary>
    /// Drives one run: copies the scaffold into the temp folder, compiles it to Phoenix IR, calls
    /// PathBased.Invert, writes the .soln and .stats files, and offers to delete them.
    /// </summary>
    class Synthesizer
    {
        private int _verbosity = 0; // no debug. > 0 means yes.
        private String _phoenixInstallDir;
        private String _c2PluginInstallDir;
        private String _TEMPDIR;

        private String _benchmarkCode;
        private static readonly String SEP = System.IO.Path.DirectorySeparatorChar.ToString();

        public int Verbosity
        {
            get { return _verbosity; }
            set { _verbosity = value; }
        }

        public String PhoenixInstallDir
        {
            get { return _phoenixInstallDir; }
            set { _phoenixInstallDir = value; }
        }

        public String C2PluginInstallDir
        {
            get { return _c2PluginInstallDir; }
            set { _c2PluginInstallDir = value; }
        }

        public String TempDir
          {
            get { return _TEMPDIR; }
            set { _TEMPDIR = value; }
        }

        public String BenchmarkCode
        {
            get { return _benchmarkCode; }
            set { _benchmarkCode = value; }
        }

        public Synthesizer(String plugin, String phoenix, String temp)
        {
            _c2PluginInstallDir = plugin;
            _phoenixInstallDir = phoenix;
            _TEMPDIR = temp;
            _benchmarkCode = null;
        }

        public void SynthesizeFromScaffold(Scaffold scf, String currentdir, String FNAME, int endCount)
        {
            // First read in the scaffold, and add it to the temporary dir.

            String prgname = saveTempProgram(currentdir, _TEMPDIR, FNAME, scf.FileTxt);
            
            // A null name means the copy into the temp folder failed and has already been
            // reported, so nothing is compiled.
            if (prgname == null) return;

            #region run_phoenix_frontend

            // now run the phoenix front-end and create the IR file.

            // Directory change to TempDir.

            String cdircmd = (SEP == @"\" ? @"cd /d """ : @"cd """) + _TEMPDIR + @"""";
            // followed by executing the vars setup for phoenix compilation

            String setvars = @"""" + _phoenixInstallDir + SEP + @"phxvars32d.bat"" x86";

            // then execute the phoenix compiler on the benchmark.

            String cmdstr = @"cl -d2plugin:""" + _c2PluginInstallDir + SEP + @"PhxPlugin.dll"" -d2assertbreak """ + prgname + @".c""";

            // The three commands are chained with && so that cl runs only after the vars script
            // and the cd have both succeeded; cl must run from the temp folder, where the copied
            // .c file and its includes now are.
            String runCmd = "";

            runCmd += setvars;
            runCmd += " && ";    // note: && means 'unix shell' style multi-command execution.
            runCmd += cdircmd;
            runCmd += " && ";
            runCmd += cmdstr;

            Console.WriteLine("Generating IR using Phoenix compiler...");
            String output;
            String error;
            // The captured output and error text is never looked at; a failed compile shows up
            // only when the .phx file below cannot be read.
            runCommand(runCmd, out output, out error);

            #endregion

            Console.WriteLine("IR generated. Running PINS...");

            bool isLogging = Verbosity > 0;

            #region run_PINS
            // These tuning values are fixed here; only endCount comes from the command line.
            int endLengthBound = 4; // spec: "Max number of times to unroll each loop"
            int end_tests = 1; // stop after getting endState tests.
            int batch_size_cvc = 2;
            int cvc_timeout = 200;
            int num_inputs = 10; // size of the fuzzing test.

            bool directUseOfInputInEncoding = false;
            bool allow_anti_test= false; // if dnf fails, only then do you try to allow_anti_test.
            bool usePreconstructedPath = true;

            bool useFastwFirst = true;
            bool useFastF = true;

            // Forces logging on whatever Verbosity is, so the Statistics instance below is always
            // created with logging enabled.
            isLogging = true;
            #endregion run_PINS

            // Initializing statistics.
            Statistics stats = Statistics.GetInstance(isLogging);
            stats.IsLogging = true;

            // Publishing the Phoenix Compiler IR file is here.

            String irfilename = _TEMPDIR + SEP + prgname + @".c.phx";
            // The plugin writes its IR next to the source as "<name>.c.phx" in the temp folder,
            // which is the path built here.
            Program program = DumpToFile.Deserialize(irfilename);

            // Procedure names and types go into the symbol table singleton before sanitizing and
            // inverting.
            initSymTable(program);

            Console.WriteLine("Analyzing: " + irfilename);
            // From here logging is off for the sanitize and invert calls, while stats.IsLogging
            // stays true so the .stats file is still written.
            isLogging = false;
            stats.Reset();

            Procedure procedure = null;
            PathBased.SMTConstraintData sDATA = default(PathBased.SMTConstraintData);
            PathBased.sanitizeProgramAndGetParams(program, isLogging, ref procedure, ref sDATA);
            // Mode 0 turns off the preconstructed path; otherwise it stays enabled.
            if (sDATA.Mode == 0)
                usePreconstructedPath = false;

            List<SolutionWithTest> sols = PathBased.Invert(program,
                                                        irfilename,  
                                                        useFastwFirst,
                                                        useFastF,
                                                        end_tests,
                                                        num_inputs,
                                                        batch_size_cvc,
                                                        cvc_timeout,
                                                        usePreconstructedPath,
                                                        allow_anti_test,
                                                        directUseOfInputInEncoding,
                                                        sDATA,
                                                        isLogging,
                                                        endCount,
                                                        endLengthBound
                                                     );

            // print out solutions

            String result = "";
            String DIVIDER = new String('#',50);

            result += "\n\n\n"; // need some separation.
            result += DIVIDER+"\n"+DIVIDER+"\n";
            result += "PINS DONE. Solutions appear below.\n";
            result += DIVIDER + "\n" + DIVIDER + "\n";

            String FINEDIVIDER = new String('=', 50);

            result += FINEDIVIDER + "\nThe template program (with holes labelled) is the following:\n";
            result += "Program:\n" + program;

            result += "\n" + FINEDIVIDER + "\nThe solutions generated by PINS (and test cases, and anti-test cases for each), are:\n";

            // printing all the solutions
            foreach (SolutionWithTest item in sols)
            {
                result += item.ToString();
            }

            result += "\n"+FINEDIVIDER;

            Console.WriteLine(result);
            // Any earlier .soln file with this name is deleted first.
            writeToFile(irfilename + ".soln", result);

            // printing
            Console.WriteLine(stats.ToString());
            if (stats.IsLogging)
                stats.ToFile(irfilename + ".stats");

            Console.WriteLine("Success. Press <ENTER> to exit...");
            // Waits for Enter so the results can be read before the cleanup prompt below.
            Console.ReadLine();

            // remove temporary files that were unneeded....

            removeTempFiles(_TEMPDIR, prgname);
        }

        /// <summary>
        /// Deletes any existing file before writing, writes the content with CRLF line endings, and
        /// leaves a trailing newline.
        /// </summary>
        private static void writeToFile(String filename, String content)
        {
            if (File.Exists(filename))
                File.Delete(filename);

            StreamWriter sw = new StreamWriter(filename);
            sw.NewLine = "\r\n";
            sw.WriteLine(content);

            sw.Close();
        }

        // Under the phoenix front end, a symbol table is created during
        // compilation. The SymbolTable, defined in ProgramDS.cs is a
        // singleton. At this point, we do NOT have the Symbol Table continue
        // to be SYNCed up to the actual compilation, but this maybe the right
        // approach in the end.

        private static void initSymTable(Program program)
        {
            // sanity checks.
            SymbolTable symTable = SymbolTable.GetInstance();

            foreach (Procedure procedure in program.Procedures)
            {
                symTable.AddProcEntry(procedure.Name, procedure.Types);
            }
        }

        /// <summary>
        /// Copies the scaffold to "&lt;dir&gt;\&lt;name&gt;.c", or "&lt;name&gt;.1.c",
        /// "&lt;name&gt;.2.c" and so on when earlier copies exist, then copies its quoted includes;
        /// returns the name chosen without folder or ".c", or null on any failure.
        /// </summary>
        private string saveTempProgram(string cdir, string dir, String benchmarkName, List<String> prgText)
        {
            int ctr = 1;
            StreamWriter sw = null;

            string tgt = dir + SEP + benchmarkName;

            try
            {
                // A numbered name is used so files left by an earlier run are never overwritten;
                // for example with sum-i.c and sum-i.1.c present the copy becomes sum-i.2.c.
                while (File.Exists(tgt + ".c"))
                {
                    tgt = dir + SEP + benchmarkName + "." + ctr++;
                }

                sw = new StreamWriter(tgt + ".c");

                foreach (string line in prgText)
                {
                    sw.WriteLine(line);
                }

                sw.Close();

                // now copy over all the include files and common.h.

                // scan prgText to locate all the include files.

                bool copiedLocalInclude = false;

                foreach (string line in prgText)
                {
                    // currently any include file that uses < > is a library include
                    // which should NOT be copied from the local directory. on the
                    // other hand, the include with " " is local, and needs to be copied 
                    // over to the tempdir.

                    if (line.Contains("#include \""))
                    {
                        // 10 is the length of #include followed by a space and the opening quote,
                        // so file starts at the included name; a line with no closing quote makes
                        // IndexOf return -1 and throws, which ends in the catch below and null.
                        string file = line.Substring(line.IndexOf(@"#include """) + 10);
                        file = file.Substring(0, file.IndexOf('"'));

                        string destfile = dir + SEP + file;
                        string origfile = cdir + SEP + file;

                        Console.WriteLine("Need to copy included file {0} to temp dir. {1} -> {2}", file, origfile, destfile);

                        // An include already in the temp folder is kept as is, so a stale or
                        // unrelated header of the same name is used for the compile.
                        if (File.Exists(destfile))
                            Console.WriteLine("{0} already exists! Will not overwrite. Hope that it is the one that is included by {1}", destfile, tgt + ".c");
                        else
                            File.Copy(origfile, destfile);

                        // Set for any quoted include, not only common.h; it just records that a
                        // local header was copied.
                        copiedLocalInclude = true;
                    }
                }

                // now if we've copied a local included file, we should copy common.h.--- err well. Not really, we SHOULD BE
                // copying the includes first level included file by level. For scaffolds there are just one level of includes
                // so no problem here. Later, we want the phoenix compiler to handle the includes, since it can handle
                // theme nicely. 

                // for now, copy over "common.h" too. But only if some file was included...
                // Even if this file does not exists, the result should not stop the algorithm.

                if (copiedLocalInclude)
                    if(File.Exists(cdir+SEP + "common.h")){
                        Console.WriteLine("Some file was included and common.h exists. Copying it over."); 
                        File.Copy(cdir+SEP + "common.h", dir+SEP + "common.h", true);}

                
            }
            catch (Exception e)
            {
                // Every failure, including a failed include copy, is reported as a file that
                // cannot be opened, and the .c file already written stays in the temp folder.
                Console.WriteLine("Cannot open file: " + removePath(tgt) + ". You may not have permission to read the file, or it may be corrupt.\n\nReported error: " + e.Message);
                return null;
            }

            return removePath(tgt);
        }

        /// <summary>
        /// Returns the part after the last path separator, or the whole string if there is none.
        /// </summary>
        private String removePath(String fname)
        {
            return fname.Substring(fname.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
        }


        /// <summary>
        /// The extensions must match the names this run produces from the same base name, the .c
        /// copy, .obj, .phx IR and files derived from it, or those files are left behind.
        /// </summary>
        private void removeTempFiles(String dir, String filename)
        {
            String[][] filesSorts =
                new String [][]{ // each elem is <[extension],[verbose type string]>
                     new String[]{ ".c", "[Text] Original input C"},
                     new String[]{ ".obj", "[Binary] Compiled object"},
                     new String []{".c.phx", "[Binary] Phoenix compiler IR dump"},
                     new String []{".c.phx.pathc", "[Text] Path Constraints from Symbolic Executor"},
                     new String []{".c.phx.vc", "[Text] SAT formula"},
                     new String []{".c.phx.stats", "[Text] PINS Statistics"},
                     new String []{".c.phx.soln", "[Text] Solutions file"},
                };

            Console.Write("Remove temporary files? [Y/n]");
            String yn = Console.ReadLine();
            // Pressing only Enter counts as yes; any other answer keeps every file.
            if (yn == "Y" || yn == "y" || yn == "")
            {
                foreach (String[] p in filesSorts)
                {
                    String tgt = dir + SEP + filename + p[0];
                    Console.WriteLine("Deleting {0} --- {1}", tgt, p[1]);
                    // Not every listed file is produced on every run, so each one is checked
                    // before it is deleted.
                    if (File.Exists(tgt)) File.Delete(tgt);
                }
            }
            else
            {
                Console.WriteLine("OK. Left files alone:");
                foreach (String[] p in filesSorts)
                {
                    String tgt = dir + SEP + filename + p[0];
                    Console.WriteLine("\t{0} --- {1}",tgt, p[1]);
                }
            }
        }
        
        
        /// <summary>
        /// Runs the command line through cmd.exe /C and waits for it to finish; the whole command
        /// is wrapped in one extra pair of quotes because cmd /C strips the outer quotes when the
        /// text starts with a quote. Where there is no cmd.exe, /bin/sh -c runs it instead.
        /// </summary>
        private void runCommand(string runCmd, out string output, out string error)
        {
            String filename = @"C:\WINDOWS\system32\cmd.exe";

            String args = " /C \"";
            args += runCmd;
            args += "\"";

            Process p = new Process();
            p.StartInfo.FileName = filename;
            p.StartInfo.Arguments = args;
            if (!File.Exists(filename))
            {
                p.StartInfo.FileName = "/bin/sh";
                p.StartInfo.Arguments = null;
                p.StartInfo.ArgumentList.Add("-c");
                p.StartInfo.ArgumentList.Add(runCmd);
            }
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            StringBuilder errBuf = new StringBuilder();
            p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs ev)
            {
                if (ev.Data != null) errBuf.AppendLine(ev.Data);
            };
            p.Start();
            p.BeginErrorReadLine();

            // Stderr is collected in the background while stdout is read to the end, so neither
            // pipe can fill up and block the child.
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            error = errBuf.ToString();

        }
    }

}
