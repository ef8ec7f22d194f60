using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

/// <summary>
/// The engine half of CodeDatabase: it creates the code database of each project (parsing with
/// libclang, see DirectoryMatcher), tells how much the engine holds, and reports the engine
/// host's crashes.
/// </summary>
public partial class CodeDatabase
{
	readonly List<DirectoryMatcher> _Databases = new List<DirectoryMatcher>();
	string _CrashReportPath, _CrashReporterPath;
	bool _CrashHandlerInstalled;

	/// <summary>
	/// Creates the code database of one project: its default C and C++ flags, the folder it may
	/// keep data in and its name. Sources are added with SetSources. Remote files (remoteFileCache) are not
	/// parsed by this engine; Arduino sketches are parsed as C++ like other sources.
	/// </summary>
	internal DirectoryMatcher CreateDatabase(string databaseDirectory, string[] cFlags, string[] cxxFlags, object remoteFileCache, string projectName, bool routeLogEvents, bool isArduino)
	{
		if (!string.IsNullOrEmpty(databaseDirectory) && !databaseDirectory.Contains("://"))
			Directory.CreateDirectory(databaseDirectory);
		var database = new DirectoryMatcher(this, databaseDirectory, cFlags, cxxFlags, projectName, routeLogEvents);
		lock (_Databases)
			_Databases.Add(database);
		WriteLog(new DatabaseLogEntry(DateTime.Now, "Created the code database of " + projectName + " (libclang: " + LibClang.LibraryPath + ", " + LibClang.Version + ")"));
		return database;
	}

	internal void Forget(DirectoryMatcher database)
	{
		lock (_Databases)
			_Databases.Remove(database);
	}

	/// <summary>Memory the engine process uses and the number of parsed units it keeps.</summary>
	public CodeDatabaseStatistics CollectPerformanceStatistics()
	{
		int units = 0;
		lock (_Databases)
		{
			foreach (var database in _Databases)
				units += database.LoadedUnitCount;
		}
		using (var process = Process.GetCurrentProcess())
		{
			return new CodeDatabaseStatistics
			{
				MemoryBytes = process.WorkingSet64,
				Rdbs = new CodeDatabaseStatistics.RdbStatistics { LoadedCount = units },
				Is64Bit = Environment.Is64BitProcess,
			};
		}
	}

	/// <summary>
	/// Makes the engine process write a report of an unhandled exception to dumpPath and start the
	/// reporter program (when it exists) with that path.
	/// </summary>
	public void SetupPostMortemDumpReporting(string dumpPath, string reporterPath)
	{
		_CrashReportPath = dumpPath;
		_CrashReporterPath = reporterPath;
		if (_CrashHandlerInstalled)
			return;
		_CrashHandlerInstalled = true;
		AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
		{
			try
			{
				string path = _CrashReportPath;
				if (string.IsNullOrEmpty(path))
					return;
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, DateTime.Now + ": C++ engine host crashed" + Environment.NewLine + e.ExceptionObject);
				if (!string.IsNullOrEmpty(_CrashReporterPath) && File.Exists(_CrashReporterPath))
					Process.Start(new ProcessStartInfo(_CrashReporterPath, "\"" + path + "\"") { UseShellExecute = false });
			}
			catch (Exception)
			{
				// A failing report must not hide the crash itself.
			}
		};
	}
}
