using Phx;
using Phx.Controls;
using Phx.Phases;
using System;
using System.IO;
using log4net;

namespace BELRETIX.Belrifen.PhxPlugin
{
  /// <summary>
  /// The PreSmartPhase is the main hook that PACE grabs phase information
  /// on startup. This phase is inserted after flow graph optimization.
  /// </summary>
  public class Phase : Phx.Phases.Phase
  {
	private static readonly ILog log =
	  LogManager.GetLogger(typeof(Phase));
	/// <summary>
    /// This is the main control variable for switching the PreSmartPhase on 
    /// or off. 
    /// </summary>
    public static ComponentControl PhxPluginCtrl;
    public static StringControl LogCtrl;

    /// <summary>
    /// Name of the module the analyzed units belong to.
    /// </summary>
	private String modulename = null;

	// this is where the important stuff happens
	private PhoenixToBelrifen phoenixHelper;
	private PhoenixToBelrifen PhoenixHelper {
	  set {
		phoenixHelper = value;
	  }
	}

	/// <summary>
	/// Workaround because private constructor is not possible - default
	/// constructor is used when loading phase at runtime.
	/// </summary>
	public Phase()
	{ }

	/// <summary>
	/// Returns a new instance of a Phase with the specified
	/// configuration.
	/// </summary>
	public static Phase New(PhaseConfiguration config)
	{
	  Phase phase = new Phase();
	  phase.Initialize(config, "PACE Plugin");
	  // The helper accumulates the program model across all units; the finalizer serializes it.
	  phase.PhoenixHelper = new PhoenixToBelrifen();

	  // for configuring logging
	  if (Phase.LogCtrl.GetValue(null) == "") {
		log4net.Config.XmlConfigurator.Configure(new FileInfo("log.config"));
		log.Info("Starting with default logging settings " +
				 "(from log.config in the current directory)");
	  } else {
		  string logCfgFile = Phase.LogCtrl.GetValue(null);
		  if (File.Exists(logCfgFile)) {
			  log4net.Config.XmlConfigurator.Configure(
					  new FileInfo(logCfgFile));
			  log.Info("Starting with logging configured by " + logCfgFile);
		  } else {
			  // A named file that does not exist also falls back to log.config, and the requested
			  // name is still logged below.
			  log4net.Config.XmlConfigurator.Configure(
					  new FileInfo("log.config"));
			  log.Info("Starting with default logging settings " +
					   "[from log.config in current directory]");
		  }
		  log.Info("Logging from file:" + logCfgFile);
	  }

	  // Ties this phase to the PhxPlugin control so it can be switched on or off from the command
	  // line.
	  phase.PhaseControl = PhxPluginCtrl;
	  return phase;
	}

	/// <summary>
    /// Structured exception handling for unexpected exceptions.
	/// This simply catches the Exception, logs it, drops the flow graph
	/// of the unit and breaks into the debugger.
    /// </summary>
	protected override void Execute(Phx.Unit unit)
	{
	  log.Info( "" + unit + ": Starting analysis (module name is "
			   + unit.ParentUnit + ")" );
	  // call ExecutePhoenixUnit and catch its Exceptions in case we need
	  // to give up on this analysis
	  try {
		ExecutePhoenixUnit(unit);
		log.Info( "" + unit + ": Completed successfully");
		System.Console.WriteLine(unit + ": Completed successfully");
	  }
	  catch ( Exception ex ) {
		log.Error("***** An Exception has been thrown: " + ex.Message +
				  "\nStack Trace:" + ex.StackTrace);
		System.Console.WriteLine(unit + ": Discarded");
		log.Info(unit + ": Discarded");
		// Non-function units never reach here with a flow graph to drop, but a function whose
		// analysis failed has its graph deleted so later phases do not use it.
		if (unit.FlowGraph != null)
		  unit.AsFunctionUnit.DeleteFlowGraph();
		// Breaks into the debugger on every failed unit, but only when one is already attached.
		if (System.Diagnostics.Debugger.IsAttached)
		  System.Diagnostics.Debugger.Break();
	  }
	  // This line also runs after a failure, so a discarded unit is still logged as completed.
	  log.Info(unit + ": Completed succesfully");
	}

	protected void ExecutePhoenixUnit(Phx.Unit unit) {
	  // this gathers and analyzes information about the unit if it's a
	  // function unit.  We discard non-function units (e.g. data).  If
	  // it's not a function unit, print and return immediately.
	  // Otherwise, proceed with the analysis
	  if (!unit.IsFunctionUnit) {
		log.Info("Not a function unit, unit=" + unit);
		return;
	  }
	  log.Info("Is the logging working?");

	  // get the module name and store it if it's not in place already
      string name = unit.ParentUnit.ToString();
      // The first function unit fixes the module name; a later mismatch is only logged, and the
      // output file keeps the first name.
      if (modulename == null)
		  modulename = name;
	  else if (modulename.CompareTo(name) != 0)
		  log.Warn("Wrong assumption, modulename does not match " + name);

	  // we should have a function here - analyze it
	  FunctionUnit function = unit.AsFunctionUnit;
	  phoenixHelper.analyzeFunctionUnit(function);
	}

	/// <summary>
	/// This destructor serializes the program.
	/// </summary>
	~ Phase() {
	  // The file name comes from the first function unit's module; if no function unit ran,
	  // modulename is still null and the file is named ".phx".
	  String filename = modulename + ".phx";
	  Console.WriteLine("Serializing the program (f=" +
						phoenixHelper.GetProgram.Procedures.Count +
						") to the file: " + filename);
	  Console.WriteLine("Program is " + phoenixHelper.GetProgram);
	  // Serialization runs in the finalizer, so it happens only when the garbage collector
	  // finalizes this phase, on the finalizer thread.
	  BELRETIX.Belrifen.ProgramDS.DumpToFile.Serialize(phoenixHelper.GetProgram,
												 filename);
	  Console.WriteLine("Done serializing");
	}
  }
  
}
