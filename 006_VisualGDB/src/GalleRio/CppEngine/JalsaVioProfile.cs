using System;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// What the IntelliSense engine needs to know about a project: default and per-file compiler
	/// flags, the files whose change makes the profile stale, and engine options.
	/// </summary>
	public class JalsaVioProfile
	{
		public enum SpecialProjectType
		{
			None,
			KernelRelease,
		}

		public class PerFileConfiguration
		{
			/// <summary>
			/// Relative to the project directory, unless it is an absolute path or a URL.
			/// </summary>
			public string FilePathRelativeToProject;
			public CompilerFlagsForJalsaVio CompilerArgumentsOverride;
		}

		/// <summary>
		/// A pre-built source configuration handed to the engine as is, instead of listing the
		/// sources one by one; it is used only when all three tables are present.
		/// </summary>
		public class JalsaVioDataBlock
		{
			public byte[] ArgumentTable;
			public byte[] StringTable;
			public byte[] Data;
		}

		public string ProjectPath;
		public string ConfigurationAndPlatform;
		/// <summary>
		/// When the profile was built; a dependency written later makes it stale.
		/// </summary>
		public DateTime Timestamp;
		public SpecialProjectType Type;
		/// <summary>
		/// The settings file of the provider that built the profile.
		/// </summary>
		public string ProviderSpecificTag;

		public CompilerFlagChunkForJalsaVio DefaultCFLAGS, DefaultCXXFLAGS;
		public PerFileConfiguration[] PerFileConfigurations;
		public string[] DependenciesRelativeToProject;
		public string[] ExternalSourceSetFiles;
		public string[] SystemTUDirectoryPrefixes;
		public string[] DownloadablePackageRoots;
		public JalsaVioDataBlock RawDataBlock;
		public string PackedDatabaseURL;
		/// <summary>The project's own engine settings (header discovery, formatting...).</summary>
		public PerProjectJalsaVioSettings Settings;

		public bool AttachToMSBuildProperties;
		public bool SuppressTaskScanning;
		public bool IsVCPPBased;
		public bool SuppressClangMacros;
	}
}
