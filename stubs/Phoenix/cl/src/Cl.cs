// Stand-in for the Phoenix compiler driver `cl`: `cl -d2plugin:<dir>/PhxPlugin.dll [-d2assertbreak] <prg>.c`
// preprocesses the file with Debian's cpp, lowers each function to the Phoenix IR, loads the plug-in,
// lets it insert its phase, runs the phases on the module unit and on each function unit, and finally
// lets the plug-in's phase be finalized (the plug-in writes its output then).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Phx.Phases;

namespace Phx.StandIn
{
    /// <summary>The host's phase that plug-ins place themselves after: it builds each function's flow graph.</summary>
    class FlowOptimization : Phase
    {
        protected override void Execute(Unit unit)
        {
            if (unit.IsFunctionUnit) unit.AsFunctionUnit.BuildFlowGraphWithoutEH();
        }
    }

    static class Cl
    {
        static int Main(string[] args)
        {
            int rc = Compile(args);
            // .NET runs no finalizers at exit: collect the phases now that nothing refers to them.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return rc;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Compile(string[] args)
        {
            string plugin = null, source = null;
            foreach (string a in args)
                if (a.StartsWith("-d2plugin:")) plugin = a.Substring("-d2plugin:".Length);
                else if (!a.StartsWith("-")) source = a;
            if (source == null)
            {
                Console.Error.WriteLine("usage: cl [-d2plugin:<plugin.dll>] [-d2assertbreak] <file.c>");
                return 2;
            }

            ProcessStartInfo cpp = new ProcessStartInfo("cpp") { RedirectStandardOutput = true };
            cpp.ArgumentList.Add(source);
            string text;
            using (Process p = Process.Start(cpp))
            {
                text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) return 2;
            }

            List<Unit> units = new List<Unit> { new Unit { NameString = Path.GetFileName(source) } };
            try
            {
                Lowering lowering = new Lowering(units[0]);
                units.AddRange(new CParser(text).ParseUnit().ConvertAll(lowering.LowerFunction));
            }
            catch (CompileError e)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }

            PhaseConfiguration config = new PhaseConfiguration();
            Phase flowOptimization = new FlowOptimization();
            flowOptimization.Initialize(config, "Flow Optimization");
            config.PhaseList.Phases.Add(flowOptimization);
            if (plugin != null)
            {
                // The default load context resolves the plug-in's Phoenix reference to this host's copy.
                foreach (Type t in Assembly.LoadFrom(Path.GetFullPath(plugin)).GetTypes())
                    if (typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract)
                    {
                        PlugIn p = (PlugIn)Activator.CreateInstance(t);
                        p.RegisterObjects();
                        p.BuildPhases(config);
                    }
            }
            foreach (Unit unit in units)
                foreach (Phase phase in config.PhaseList.Phases)
                    phase.DoPhase(unit);
            return 0;
        }
    }
}
