namespace BSPEngine
{
	/// <summary>
	/// The contents of a BSP sample's sample.xml: what a project made from the sample needs.
	/// </summary>
	public class EmbeddedProjectSample
	{
		public string Name;
		public string Description;
		public string[] RequiredFrameworks;
		/// <summary>
		/// Keeps the sample's .c files as C instead of offering to turn them into C++.
		/// </summary>
		public bool DoNotUpgradeCToCpp;
		public string[] AdditionalIncludeDirectories;
		public string[] PreprocessorMacros;
		/// <summary>
		/// Library directories the sample's project links against (without -L).
		/// </summary>
		public string[] LibrarySearchDirectories;
		/// <summary>
		/// The linker script the sample's project uses instead of the MCU's default one; null
		/// keeps the default.
		/// </summary>
		public string LinkerScript;
		public string CLanguageStandard;
		public string CPPLanguageStandard;
		/// <summary>
		/// Files of the sample folder that are not copied into the project.
		/// </summary>
		public string[] IgnoredFiles;
		/// <summary>
		/// Files copied as they are, without expanding variables in them.
		/// </summary>
		public string[] BinaryFiles;
		public AdditionalSourceFile[] AdditionalSourcesToCopy;
		/// <summary>
		/// Files referenced from the BSP folder instead of being copied into the project.
		/// </summary>
		public VirtualSourceDir AdditionalSourcesFromBSP;
	}
}
