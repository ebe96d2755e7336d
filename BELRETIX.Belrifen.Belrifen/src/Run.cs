using System;
using System.Linq;

using System.IO;
using System.Reflection;


namespace BELRETIX.Belrifen.Belrifen
{
    class Run
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Not called with proper arguments. Exiting.");
                Console.WriteLine("Usage: {0} <file.c> [/E <end #solns>] [/T <alt TempDir>] [/P <alt Phoenix Install Dir>]",Environment.GetCommandLineArgs()[0]);

                return;
            }

            String scaffoldFILENAME= args[0]; 

            int endCount = 1;

             
            String pluginInstallDir =
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            String c2pluginInstallDir= Path.Combine(pluginInstallDir, "plugin");

            // Installed phoenix directory
            String phoenixinstallDir = @"C:\Program Files\Phoenix SDK April 2008\bin\debug";

            // Temporary dir for storing benchmarks, path constraints, and SMT formulae
            String TempDir = @"C:\Temp";

            // look for optional args /E   /T   /P. Suggested usage: /T before /P.

            for (int i = 1; i < args.Length; ++i)
            {
                // Each option needs a following value; an option given last with no value falls
                // through to the invalid-argument branch and ends the run.
                if (args[i] == "/T" && i + 1 < args.Length)
                {
                    TempDir = args[i + 1];
                    i++;
                }

                else if (args[i] == "/P" && i + 1 < args.Length)
                {
                    phoenixinstallDir= args[i + 1];
                    i++;
                }

                else if (args[i] == "/E" && i + 1 < args.Length)
                {
                    // Int32.Parse throws on a non-numeric count, so a bad /E value ends the
                    // program with an unhandled exception rather than the usage message.
                    endCount = Int32.Parse(args[i + 1]);
                    i++;
                }

                else
                {
                    Console.WriteLine("Invalid argument: {0}", args[i]);
                    return;
                }
            }

            // OK. Passed all sanity checks on command line args. Now do the real work.
            Console.WriteLine("Synthesizing from scaffold: {0}",scaffoldFILENAME);
            Console.WriteLine("Attempting to reduce solution space down to {0} solutions.",endCount);

            // Only the platform's separator is treated as a separator; on Windows a path written with
            // forward slashes gives "." as the source folder, and includes are then looked up there.
            int sepIndex = scaffoldFILENAME.LastIndexOf(Path.DirectorySeparatorChar);
            String currentdir = sepIndex >= 0 ? scaffoldFILENAME.Substring(0, sepIndex) : ".";

            Synthesizer syn = new Synthesizer(c2pluginInstallDir, phoenixinstallDir, TempDir);
            syn.SynthesizeFromScaffold(new Scaffold(scaffoldFILENAME), currentdir, benchname(scaffoldFILENAME), endCount);

        }

        /// <summary>
        /// Returns the file name without its folder and without ".c", for example "dir\sum-i.c"
        /// gives "sum-i"; any other extension throws.
        /// </summary>
        private static string benchname(string p)
        {
            string filename = p;
            
            // chop off the pathname.
            if (p.Contains(Path.DirectorySeparatorChar))
                filename = p.Substring(p.LastIndexOf(Path.DirectorySeparatorChar) + 1);

            // Ends with '.c', is it? If not fail.
            if (!filename.EndsWith(".c")) throw new Exception("Does not end in .c");
            // Drops the two characters of ".c", which the check above guarantees are there.
            filename = filename.Substring(0, filename.Length - 2);

            Console.WriteLine("Benchmark name: {0}", filename);

            return filename;
        }
    }

}
