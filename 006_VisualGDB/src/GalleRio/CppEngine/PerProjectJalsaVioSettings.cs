namespace GalleRio.CppEngine
{
	/// <summary>
	/// IntelliSense settings a project keeps for itself. A null value leaves the choice to the
	/// global settings; a missing DiscoverySettings means header discovery with its defaults.
	/// Compared with Equals to tell whether the engine must apply them again.
	/// </summary>
	public struct PerProjectJalsaVioSettings
	{
		public HeaderDiscoverySettings DiscoverySettings;
		public bool? CheckForClangFormatFiles;
		public CppCodeFormattingEngine? FormattingEngine;
		/// <summary>
		/// .clang-format file relative to the project directory.
		/// </summary>
		public string ExplicitClangFormatFile;
		public bool SupportLightweightReferenceAnalysis;
		public bool HideErrorsInSystemHeaders;
		public bool ShowVariableSizes;
		/// <summary>
		/// Header precompiled for IntelliSense only, relative to the project directory.
		/// </summary>
		public string IntelliSenseOnlyPCH;

		public static PerProjectJalsaVioSettings Default => new PerProjectJalsaVioSettings();
	}
}
