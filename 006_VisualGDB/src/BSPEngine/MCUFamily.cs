namespace BSPEngine
{
	/// <summary>
	/// What the MCUs of one family share: their flags and files are added to each MCU's own.
	/// </summary>
	public class MCUFamily
	{
		public string ID;
		public string UserFriendlyName;
		public ToolFlags CompilationFlags;
		public string[] AdditionalSourceFiles;
		public string[] AdditionalHeaderFiles;
		public SysVarEntry[] AdditionalSystemVars;
		public PropertyList ConfigurableProperties;
	}
}
