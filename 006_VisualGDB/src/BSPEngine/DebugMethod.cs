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

		public DebugMethod ShallowClone() => (DebugMethod)MemberwiseClone();

		public override string ToString() => UserFriendlyName ?? ID;
	}
}
