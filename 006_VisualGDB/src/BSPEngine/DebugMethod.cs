namespace BSPEngine
{
	/// <summary>
	/// One way of debugging a device (a GDB stub and the commands GDB runs), as a debug package
	/// describes it.
	/// </summary>
	public class DebugMethod
	{
		public string ID;
		public string UserFriendlyName;
		public string[] GDBStartupCommands;
		/// <summary>
		/// The settings the user gives for this method (stub path, port, ...).
		/// </summary>
		public PropertyList AdditionalProperties;
		/// <summary>
		/// Milliseconds to wait after starting the GDB server before GDB connects to it.
		/// </summary>
		public int GDBServerDelay;
		public bool SendCtrlCToGDBServer;
		public bool GenerateCtrlBreakInsteadOfCtrlC;
		public bool UseContinueToStart;
		public string EntryPointBreakFunction;
		/// <summary>
		/// Output of the GDB server that shows it is ready.
		/// </summary>
		public string SuccessfullyStartedRegex;
		/// <summary>
		/// The class that drives this method, "Type, Assembly"; null means the generic controller.
		/// </summary>
		public string ControllerClass;

		/// <summary>
		/// The debug interfaces the method can use; null when it does not name any.
		/// </summary>
		public DebugInterfaceDescriptor[] SupportedInterfaces;

		/// <summary>
		/// The GDB stub that the method starts: its program, arguments, working directory and
		/// environment, each of which may hold $$variables$$ of the method's settings.
		/// </summary>
		public string GDBServerApplication;
		public DynamicToolArguments GDBServerArguments;
		public string GDBServerWorkingDir;
		public string GDBServerEnvironment;
		/// <summary>
		/// The prefix of the settings that tell on which host the stub runs ("...HostName").
		/// </summary>
		public string GDBServerHostPrefix;

		/// <summary>
		/// How GDB itself is started when the method sets it: arguments, directory, environment.
		/// </summary>
		public string GDBArguments;
		public string GDBDirectory;
		public string GDBEnvironment;

		/// <summary>
		/// The command that starts the program instead of the usual one; null keeps the usual one.
		/// </summary>
		public string StartCommandOverride;

		/// <summary>
		/// Further settings of the method that the tools built on it read by key.
		/// </summary>
		public SysVarEntry[] ExtraParameters;

		/// <summary>
		/// The ID of the debug interface that the method is usually used with.
		/// </summary>
		public string InterfaceHint;

		/// <summary>
		/// When set, whether the firmware gets programmed depends on whether the device already
		/// holds it.
		/// </summary>
		public AutoProgramProfile AutoProgramProfile;

		public DebugMethod ShallowClone() => (DebugMethod)MemberwiseClone();

		public override string ToString() => UserFriendlyName ?? ID;
	}
}
