using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// The IntelliSense view of one project at a moment, shown in the diagnostics window: its files
	/// with their per-file flags, and the default compiler flags.
	/// </summary>
	public class ProjectSnapshot : INotifyPropertyChanged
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

		/// <summary>
		/// The files whose path contains the status window's filter text (ignoring case); all of
		/// them when the filter is empty.
		/// </summary>
		public FileSnapshot[] FilteredFiles
		{
			get
			{
				string filter = Status?.Filter;
				if (string.IsNullOrEmpty(filter))
					return AllFiles.ToArray();
				return AllFiles.Where(f => f.FullPath != null && f.FullPath.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>Tells the views that the file list (as filtered) changed.</summary>
		public void RaiseFilesChangedEvent()
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilteredFiles)));
		}
	}
}
