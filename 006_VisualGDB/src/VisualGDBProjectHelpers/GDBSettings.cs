/*
 * Holds a debugger session's options as mutable properties. Most default to false or zero, but
 * some default to true or to "main". Features is a public field holding the version-derived
 * GDBFeatures struct. Clone makes a member-wise copy; because GDBFeatures is a struct and the
 * other members are bools, ints, strings or an enum, the copy shares no mutable state with the
 * original.
 */
using System.Xml.Serialization;
using ZalmeZa.Commands;
using VisualGDB.Backend.EmbeddedIntegrationTests;

namespace VisualGDBProjectHelpers
{
	public enum ExitAction
	{
		None,
		KillApp,
		Disconnect,
		Detach
	}
    
	public class GDBSettings
	{
		public bool FilterSpuriousStoppedNotifications { get; set; }
		public bool ForceSingleThreadedMode { get; set; }
	    public bool IgnoreModuleEventsWhileStepping { get; set; } = true;
        public bool UseAppleExtensions { get; set; }
		public bool CanAcceptCommandsWhileRunning { get; set; }
		public bool MakeLogFile { get; set; }
		public bool UseRelativePathsOnly { get; set; }
        public ExitAction ExitAction { get; set; }
        public bool DisableDisassembly { get; set; }
        public bool ExamineMemoryWithXCommand { get; set; }
	    public string StepIntoNewInstanceEntry { get; set; } = "main";
        public bool ExamineRegistersInRawFormat { get; set; } = true;
	    public bool DisableSignals { get; set; }
	    public bool EnableAsyncExecutionMode { get; set; }
	    public bool EnableNonStopMode { get; set; }
		public GDBFeatures Features;
		public int MaxBreakpointLimit { get; set; }
		public int TemporaryBreakConsolidationTimeout { get; set; }
		public bool AsyncModeSupportsBreakpoints { get; set; } = true;
		public bool EnablePrettyPrinters { get; set; }
		public bool EnableVerboseMode { get; set; } = true;
		public bool EnableSmartStepping;

		public GDBSettings Clone() => (GDBSettings)this.MemberwiseClone();
	}
}
