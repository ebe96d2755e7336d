using Phx;
using Phx.Controls;
using Phx.Phases;

namespace BELRETIX.Belrifen.PhxPlugin
{
  /// <summary>
  /// The PreSmartPlugIn registers any custom user controls that it might own;
  /// configures the user phase listing, and does any custom handling of unit 
  /// initialization for all units that might be being processed by the 
  /// optimizer. We are currently configuring a PhxPlugin, but this could
  /// be changed to be an Analysis plugin instead 
  /// (the difference is in what it inherits from)
  /// </summary>
  public class PlugIn : Phx.PlugIn
  {
    public override void RegisterObjects()
    {
      // Both controls must be registered here before BuildPhases calls Phase.New, which reads
      // LogCtrl.
      Phase.PhxPluginCtrl = ComponentControl.New("PhxPlugin",
											  "PACE Plugin",
											  "c2Phase.cs");
      Phase.LogCtrl = StringControl.New("log4net",
			     "Configuration file for log4net (logging) subsystem",
				 "c2Phase.cs");
    }

    public override void BuildPhases(PhaseConfiguration config)
    {
	  Phx.Phases.Phase flowOptimization = config.PhaseList.FindByName
		("Flow Optimization");
	  // If the anchor phase is missing, the plug-in adds nothing and only prints the phase list
	  // for diagnosis.
	  if (flowOptimization == null) {
		  Output.WriteLine("Flow Optimization not found in phaselist:");
		  Output.Write(config.ToString());
	  } else {
		  Phase phxPhase = Phase.New(config);
		  // Placing the phase after flow optimization means it analyzes the optimized flow graph.
		  flowOptimization.InsertAfter(phxPhase);
	  }
	}
	public override string NameString
	{
	  get
		{
		  return "PhxPlugin";
		}
	}
  }
}
