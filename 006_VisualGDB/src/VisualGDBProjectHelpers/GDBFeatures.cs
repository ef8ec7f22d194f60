using System;
using System.Linq;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// A structure storing GDB version and platform information for easier compatibility testing.
	/// To conduct a compatibility test, create the instance of the GDBFeatures structure after receiving a
	/// version banner from GDB and read the struct contents.
	/// </summary>
	public struct GDBFeatures
	{
		public bool
			DisableAutoDetection,
			UseFrameParameter,
			SimpleValuesFlagSupported,
			ListLocalsSupported,
			ByteLevelMemoryCommandsAvailable,
			ThreadInfoSupported,
			PendingBreakpointsSupported,
			SupportTargetCommand,
			ReliableBreakpointNotifications;

		/// <summary>
		/// Unparsable or single-part versions keep the defaults set below, so every feature except
		/// pending breakpoints is treated as unsupported.
		/// </summary>
		public GDBFeatures(string version, bool isLLDB)
		{
			UseFrameParameter = SimpleValuesFlagSupported = ListLocalsSupported = ByteLevelMemoryCommandsAvailable = ThreadInfoSupported = DisableAutoDetection = SupportTargetCommand = false;

			// Kept as true only when the version cannot be parsed; a parsed version below 6.8
			// turns it off.
			PendingBreakpointsSupported = true; //A conservative fallback for unrecognized GDB versions
			ReliableBreakpointNotifications = false;
			try
			{
				string[] parts = version.Split('.');
				if (parts.Length < 2)
					return;
				// Major and minor are packed as major*100+minor, e.g. "7.5" gives 705 and "10.2"
				// gives 1002. Any third part is ignored, and a non-numeric part throws into the
				// catch below.
				int v = int.Parse(parts[0]) * 100 + int.Parse(parts[1]);
                
                if(isLLDB)
                {
                    // LLDB gets a version above every threshold, so all features are enabled for
                    // it.
                    v = 10000;
                    ReliableBreakpointNotifications = true;
                }
                else
                {
                    ReliableBreakpointNotifications = v >= 705;
                }
                
                UseFrameParameter = v >= 700;  //Earlier GDB versions do not support frame numbers in GDB/MI commands like remove-breakpoint
				SimpleValuesFlagSupported = v >= 604;
				ListLocalsSupported = v >= 701;
				ByteLevelMemoryCommandsAvailable = v >= 700;
				ThreadInfoSupported = v >= 700;
				PendingBreakpointsSupported = v >= 608;
				SupportTargetCommand = v >= 702;
			}
			catch (Exception) //fallback for unrecognized GDB builds
			{ 
			}
		}
	}
}
