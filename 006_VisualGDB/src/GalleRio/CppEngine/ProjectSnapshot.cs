using System.Collections.Generic;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// The IntelliSense view of one project at a moment, shown in the diagnostics window: its files
	/// with their per-file flags, and the default compiler flags.
	/// </summary>
	public class ProjectSnapshot
	{
		public class FileSnapshot
		{
			public string FullPath;
			public bool IncludedInBuild;
			/// <summary>
			/// The file's own compiler arguments, or null when it uses the project defaults.
			/// </summary>
			public string[] ArgsOverride;
		}

		public readonly IObservableLanguageServiceStatus Status;
		public readonly ICppLanguageService LanguageService;

		public string FullPath;
		public string ConfigurationAndPlatform;
		public string[] CFLAGS, CXXFLAGS;
		public readonly List<FileSnapshot> AllFiles = new List<FileSnapshot>();

		public ProjectSnapshot(IObservableLanguageServiceStatus status, ICppLanguageService languageService)
		{
			Status = status;
			LanguageService = languageService;
		}
	}
}
