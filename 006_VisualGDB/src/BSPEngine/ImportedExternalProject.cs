namespace BSPEngine
{
	/// <summary>
	/// A project read from another IDE's project file: its file tree and its configurations.
	/// </summary>
	public class ImportedExternalProject
	{
		public string ProjectName;
		public string OriginalProjectFile;
		public string ImporterID;
		public VirtualDirectory RootDirectory;
		public ImportedConfiguration[] Configurations;
		public string[] ReferencedFrameworks;
		/// <summary>The values the imported project gives the properties of its frameworks; null when it sets none.</summary>
		public VisualGDBProjectHelpers.PropertyDictionary FrameworkConfiguration;

		public class VirtualDirectory
		{
			public string Name;
			public ImportedFile[] Files;
			public VirtualDirectory[] Subdirectories;
		}

		public class ImportedFile
		{
			public string FullPath;
			public bool IsHeader;
			/// <summary>
			/// The object file's path when the project names it, relative to the output folder.
			/// </summary>
			public string ObjectFilePath;
			public FileConfiguration[] Configurations;
		}

		/// <summary>
		/// What one configuration of the project sets for a file.
		/// </summary>
		public class FileConfiguration
		{
			public string ConfigurationName;
			public bool IsExcludedFromBuild;
		}

		public class ImportedConfiguration
		{
			public string Name;
			public InvariantProjectBuildSettings Settings;
			/// <summary>Set when the configuration builds a static library rather than an executable.</summary>
			public bool IsStaticLibrary;
		}

		/// <summary>
		/// Build settings as the original project states them, before variables are expanded.
		/// </summary>
		public class InvariantProjectBuildSettings
		{
			public string[] IncludeDirectories;
			public string[] PreprocessorMacros;
			public string LinkerScript;
		}
	}
}
