/*
 * Holds XML-serializable GDB launch settings and gdbserver options. The abstract
 * GDBLaunchParameters base lists its derived launch modes for XmlSerializer and provides a virtual
 * Clone that copies most members shallowly.
 */
using System.Xml.Serialization;
using ZalmeZa.Commands;

namespace VisualGDBProjectHelpers
{
	public class CommonGDBServerSettings
	{
		public bool SendCtrlCToGDBServer;
		public string SuccessfullyStartedRegex;
		public int PortGroupIndexInStartedRegex;
		public int ExitTimeout;
		public int StartTimeout = 1000;
		public bool TerminateGDBServerOnExit = true;

		public CommonGDBServerSettings Clone()
		{
			// Every field is a value type or a string, so this shallow copy shares no mutable
			// state.
			return (CommonGDBServerSettings)MemberwiseClone();
		}
	}

	public struct GDBStartup
	{
		public string[] GDBPreStartupCommands, GDBStartupCommands, GDBFinalizationCommands;
		[XmlIgnore]
		public bool IsEmpty { get { return GDBPreStartupCommands == null && GDBStartupCommands == null && GDBFinalizationCommands == null; } }
	}

	[XmlInclude(typeof(GDBLaunchParametersNewInstance))]
	[XmlInclude(typeof(GDBLaunchParametersAttach))]
	[XmlInclude(typeof(GDBLaunchParametersGDBStub))]
	[XmlInclude(typeof(GDBLaunchParametersCustom))]
	[XmlInclude(typeof(GDBLaunchParametersAndroid))]
	[XmlInclude(typeof(GDBLaunchParametersPython))]
	public abstract class GDBLaunchParameters
	{
		public string GDBExe;
		public ModifiedEnvirionment GDBEnvironment;
		public RemoteHostSettings RemoteHostOverride;

		/// <summary>
		/// The environment and host override are copied through their own Clone. All other
		/// references, including those in derived classes that don't override this, are shared by
		/// MemberwiseClone.
		/// </summary>
		public virtual GDBLaunchParameters Clone()
		{
			var result = (GDBLaunchParameters)MemberwiseClone();
			result.GDBEnvironment = GDBEnvironment?.Clone();
			result.RemoteHostOverride = RemoteHostOverride?.Clone();
			return result;
		}
	}

	public abstract class GDBLaunchParametersWithMainEXE : GDBLaunchParameters
	{
		public string DebuggedProgram;
	}

	public abstract class GDBLaunchParametersWithMainEXEAndOptionalGDBServer : GDBLaunchParametersWithMainEXE
	{
		public string GDBServerOverride;
		/// <summary>
		/// The port defaults to 2000.
		/// </summary>
		public int GDBServerPort = 2000;
	}
}
