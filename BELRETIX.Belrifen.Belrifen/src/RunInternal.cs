using System;
using System.Collections.Generic;

using System.IO;

using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.Paths;

namespace BELRETIX.Belrifen.Belrifen
{
    /// <summary>
    /// Older entry point that inverts benchmark IR files from a fixed list, without the scaffold
    /// copy and compile steps that Synthesizer performs.
    /// </summary>
    public class RunInternal
    {
        // part of the right hand path is this. The format with the specific
        // filename is per the current set of benchmarks.

        private static String basic = @"invert\basic\";
        private static String compress = @"invert\compressors\";
        private static String arithmetic = @"invert\arithmetic\";
        private static String formatters = @"invert\formatters\";
        private static String network = @"invert\network\";

        /// <summary>
        /// Indexed as prgname[category][entry]: 0 basic, 1 compressors, 2 arithmetic, 3 formatters,
        /// 4 network. The numbered comments count from 1, while entry indexes count from 0.
        /// </summary>
        private static String[][] prgname =
            // allows test entry. If not, then release must be used.
            new String[][] {
                new String[]{
                    basic+"sum-i.c.phx",
                    basic+"run-length.c.phx",
                    basic+"lz77-vs3.c.phx",
                    basic+"lzw-vs3-verif.c.phx",
                    basic+"lzw-vs3-concrete.c.phx",
                    basic+"lzw-vs3.c.phx",
                    basic+"lzw-vs3-typed.c.phx",
                    basic+"lzw-vs3-body-typed.c.phx",
                    },

                new String[]{
                    compress+"run-length.c.phx",
                    compress+"lz77-vs3.c.phx",
                    compress+"lz77-vs3-switchedc.c.phx",
                    
                    compress+"lzw-vs3.c.phx",
                    compress+"lzw-vs3-typed.c.phx",
                    compress+"lzw-vs3-body-typed.c.phx", 
                    compress+"run-length-inplace.c.phx", 
                },

                new String[]{
                    arithmetic + "sum-i.c.phx", // 1
                    arithmetic + "dijk-perm.c.phx", // 2
                    arithmetic + "lu-decomp1.c.phx", // 3

                    arithmetic + "rotate0.c.phx", // 4
                    arithmetic + "rotate1.c.phx", // 5

                    arithmetic + "scale0.c.phx", // 6
                    arithmetic + "scale1.c.phx", // 7

                    arithmetic + "shift0.c.phx", // 8
                    arithmetic + "shift1.c.phx", // 9

                    // The "FIB" progs correspond to Fibonacci binary
                    arithmetic + "fib.c.phx", // 10
                    arithmetic + "s-fib.c.phx", // 11

                    // below this for PLDI12'

                    arithmetic + "s-shift1.c.phx", // 12
                    arithmetic + "s-scale1.c.phx", // 13
                    arithmetic + "s-rotate1.c.phx", // 14
                    arithmetic + "s-dijk-perm.c.phx", // 15
                    arithmetic + "s-lu-decomp1.c.phx", // 16
                    arithmetic + "s-sum-i.c.phx", // 17
                },
                    
                new String []{
                    formatters+"v-base64-vs3.c.phx",
                    formatters+"v-base64-roll-vs3.c.phx",
                    
                    formatters+"v-uu-vs3.c.phx",
                    formatters+"v-pkt-vs3.c.phx",
                    
                    // not for verification, just for synthesis.
                    formatters + "uu-vs3.c.phx",     
                    formatters + "pkt-vs3.c.phx",     

                    formatters+"base64-roll-vs3.c.phx",   
                    formatters + "base64-vs3-v0.c.phx",     
                    formatters + "base64-vs3-v1.c.phx",     
                    formatters + "base64-vs3-v2.c.phx",     
                    formatters + "base64-vs3-v3.c.phx",     
                    formatters + "base64-vs3.c.phx",     
                    },

                new String [] { // network
                    network+"tftp-pkt.c.phx", // 1
                    network+"tftp-data.c.phx", // 2
                    network+"tftp-ack.c.phx", // 3
                    network+"tftp-clt-srv.c.phx", // 4
                    network+"tftp-file.c.phx", // 5

                    // below this for PLDI12'

                    network+"s-tftp-pkt.c.phx", // 6
                    network+"s-tftp-data.c.phx", // 7
                    network+"s-tftp-ack.c.phx", // 8
                    network+"s-tftp-clt-srv1.c.phx", // 9
                    network+"s-tftp-clt-srv2.c.phx", // 10
                    network+"s-tftp-clt-srv3.c.phx", // 11
                    network+"s-tftp-file.c.phx", // 12
                    network+"s-tftp-file2.c.phx", // 13
                },
        };

        /// <summary>
        /// Holds a single empty category, so any getReleaseBenchmark call throws an index error;
        /// only the test list can be used.
        /// </summary>
        private static String[][] release = new String[][] { // this is vacuous....
            new String[] { }
        };
        
        
        /// <summary>
        /// Not called by Run.Main; it runs one hard-coded entry, cat and test, from prgname.
        /// </summary>
        static void OLDMain(string[] args)
        {
            bool isLogging = true;

            bool useFastwFirst = true;
            bool useFastF = true;

            // Unlike Main, the solution count passed to Invert here is 0.
            int endcount = 0;
          
            // ----------------------> ALTERNATIVE METHODS TO INVERT A PROGRAM. <------------------------
            #region backrefinementhide
            int endLengthBound = 4; // spec: "Max number of times to unroll each loop"
            int batch_size_cvc = 2;
            int cvc_timeout = 200;
            int num_inputs = 10; // size of the fuzzing test.
            bool directUseOfInputInEncoding = false;

            int end_tests = 1; // stop after getting endState tests.
            bool allow_anti_test= false; // if dnf fails, only then do you try to allow_anti_test.

            bool usePreconstructedPath = true;
            #endregion
            // ----------------------------------------------------------------------------------------


            // We need to extract the SMT constraints from the *program*, before
            // we begin executing the algorithm proper. This should occur in
            // Executor, but for now we're using the well tested (old) code that
            // already did everything.
         
            
            // First the self tests
            #region unittests
            bool doSelfTests = true;
            // DoUnitTests is empty, so this call does nothing.
            if(doSelfTests) DoUnitTests();
            #endregion

            // Now, determine the mode to run in. Currently, we have the
            // "RELEASE" mode, and the "TEST" mode.

            int cat = 1;
            // **************************************************************  
            int end = isLogging ? prgname[cat].Length - 1 : release[cat].Length - 1;
            // **************************************************************

            int test = 6; 

            // test category is not relevant in the release case
            int catstart = test == -1 ? 0 : test;
            // With test set to -1 every entry of the category from 0 to end is run; any other
            // value runs only that one index, which must exist in the category. With cat 1, test 6
            // is the last compressors entry, run-length-inplace.
            int catend = test == -1 ? end : test;

            // Initializing statistics.
            Statistics stats = Statistics.GetInstance(isLogging);
            stats.IsLogging = true;

            // ########################################################################

            for (int i = catstart; i <= catend; i++)
            {
                // isLogging is true on the first pass but set false below, so from the second pass
                // the release list is used and throws.
                string irfilename = isLogging ?
                    getTestBenchmark(cat, i) :
                    getReleaseBenchmark(cat, i);

                Program program = DumpToFile.Deserialize(irfilename);

                // sanity checks.
                initSymTable(program);
                
                Console.WriteLine("Analyzing: " + irfilename);

                // The flag now means the release list for every later pass, not only logging.
                isLogging = false;

                stats.Reset();

                Procedure procedure = null;

                PathBased.SMTConstraintData sDATA = default(PathBased.SMTConstraintData);
                PathBased.sanitizeProgramAndGetParams(program, isLogging, ref procedure, ref sDATA);
                if (sDATA.Mode == 0)
                    usePreconstructedPath = false;

                List<SolutionWithTest>  sols = PathBased.Invert(program,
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
                                                            endcount,
                                                            endLengthBound
                                                            );
                // print out solutions

                    string result = "";
              
                    result += "Program:\n"+ program;
                    
                    foreach (SolutionWithTest item in sols)
                    {
                        result += item.ToString();
                    }

                    Console.WriteLine(result);
                    writeToFile(irfilename + ".soln", result);

                // printing
                Console.WriteLine(stats.ToString());
                if (stats.IsLogging)
                    stats.ToFile(irfilename + ".stats");

                // Waits for a key press after each benchmark so each result can be read.
                Console.Read();
            }
        }
     
        private static void writeToFile(String filename, String content)
        {
            if (File.Exists(filename))
                File.Delete(filename);

            StreamWriter sw = new StreamWriter(filename);
            sw.NewLine = "\r\n";
            sw.WriteLine(content);

            sw.Close();
        }

        /* The paths are hardcoded relative to the current path of
         * PINS, namely, pins<DEBUG>, which is located IN the <DEBUG>
         * directory. Thus, for example, the parser09 file is located in
         * "..\..\..\benchmarks\basic\parser09.c.phx".  */

        private static String getTestBenchmark(int cat, int num)
        {
            // Relative to the process working folder, so these paths only resolve when the program
            // is started from the build output folder.
            String ppath = @"..\..\..\benchmarks\";
            return ppath + prgname[cat][num];
        }

        private static String getReleaseBenchmark(int cat, int num)
        {
            String ppath = @"..\..\..\benchmarks\";
            return ppath + release[cat][num];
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

        static void DoUnitTests() {
        }


    }

}
