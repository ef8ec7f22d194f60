using System.Xml.Serialization;
using VisualGDB.Add_In;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB
{
	/// <summary>
	/// What a debug session is started with: the project's settings file and debug info, which
	/// debugger setup to use, and what kind of session it is (a normal launch, an attach, a core
	/// dump, a quick-debug preset, a profiling run, or a CMake or trace session). The debug
	/// engine receives it as XML.
	/// </summary>
	public class GDBSessionLaunchOptions
	{
		/// <summary>
		/// Where the CMake debugger of a CMake configure run listens.
		/// </summary>
		public class CMakeDebuggerEndpoint
		{
			public string Hostname;
			public int Port;
		}

		/// <summary>
		/// A session that is no plain gdb session; the engine picks the session by its kind.
		/// </summary>
		[XmlInclude(typeof(CMakeDebugParameters)), XmlInclude(typeof(TraceDebugParameters))]
		public abstract class HighLevelSessionParameters
		{
		}

		/// <summary>
		/// A session with the CMake debugger; with InitialTargetBreakpoint set it stops at that
		/// target instead of at the start.
		/// </summary>
		public class CMakeDebugParameters : HighLevelSessionParameters
		{
			public string Hostname;
			public int Port;
			public string InitialTargetBreakpoint;
		}

		/// <summary>
		/// A session that only collects a trace.
		/// </summary>
		public class TraceDebugParameters : HighLevelSessionParameters
		{
		}

		public ProjectSettingsFileInfo MainSettingsFile;
		public IDELevelProjectInfoForDebugging ProjectInfo;
		/// <summary>
		/// The alternate debugger setup to use; -1 uses the main one.
		/// </summary>
		public int DebuggerSetupIndex = -1;
		public CMakeDebuggerEndpoint CMakeEndpoint;
		public HighLevelSessionParameters HighLevelParameters;
		public QuickDebugPreset QuickDebugPreset;
		/// <summary>
		/// The file the quick-debug preset was loaded from (the preset's own FileName is not part of
		/// the XML), so that changes made at startup are saved back to it.
		/// </summary>
		public string PresetFileName;
		public LanlaLix.LanlaLixSettings ProfilingSettings;
		public string ExternalAndroidProjectFile;
		/// <summary>
		/// Attach to the running target rather than program and start it.
		/// </summary>
		public bool EmbeddedAttach;
		/// <summary>
		/// A core dump to debug instead of a live process.
		/// </summary>
		public string DebuggedDumpFile;

		public GDBSessionLaunchOptions()
		{
		}

		/// <summary>Options of a session of the project described by projectInfo.</summary>
		public GDBSessionLaunchOptions(IDELevelProjectInfoForDebugging projectInfo)
		{
			ProjectInfo = projectInfo;
		}
	}
}
