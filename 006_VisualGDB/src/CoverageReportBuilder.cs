/*
 * Builds a code-coverage report on a background thread or on the caller's thread. For each
 * directory set it gathers .gcda counter files, either downloaded from the runtime target or
 * listed on the build machine, and renames them to match the paths of the .gcno note files. It
 * then runs gcov -i where the notes are and collects the output in a numbered local folder, whose
 * files WriteCoverageFiles records in job.txt. ConvertGcovFile turns job.txt into a .scovreport
 * file. The log gathered in outputBuilder is saved beside the job folder, and the UI is told
 * through the dispatcher to open either the report or, on failure, that log.
 */
using ZalmeZa.Commands;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ManagedLibSSH2.QuickSync;
using VisualGDB.Backend.Subsystems;
using VisualGDBExtensibility;

// ReSharper disable HeuristicUnreachableCode
class CoverageReportBuilder : GcovConverterBase
{
	/// <summary>
	/// Host holding the build-time directories and .gcno files; gcov runs here.
	/// </summary>
	private readonly RemoteHostSettings buildHost;
	private readonly string JobOutputDirectory;

	private readonly string gcovPath;
	/// <summary>
	/// Host whose runtime directory yields .gcda files; the constructor falls back to the build
	/// host when none is given.
	/// </summary>
	private readonly RemoteHostSettings targetHost;
	private readonly CoverageDirectorySet[] _DirectorySets;
	private readonly string baseDirectory;
	public const string ReportExtension = ".scovreport";

	public CoverageReportBuilder(RemoteHostSettings remoteHost, RemoteHostSettings targetHost, CoverageDirectorySet[] set, string gcovPath, string jobOutputDirectory, string baseDirectory)
	{
		this.buildHost = remoteHost;
		JobOutputDirectory = jobOutputDirectory;
		this.gcovPath = gcovPath;
		this.targetHost = targetHost ?? remoteHost;
		_DirectorySets = set;
		this.baseDirectory = baseDirectory;
		LogLine("Generating a coverage report...");
	}

	public void StartBuild()
	{
		// Runs GenerateReport on a new thread; all UI updates from it go through
		// TryPostToDispatcher, while Execute runs the same work on the caller's thread.
		new System.Threading.Thread(GenerateReport).Start();
	}

	void GenerateReport()
	{
		string jobLog = null;
		// The job folder is named after the current time, made file-name safe, so each run gets a
		// new folder under JobOutputDirectory.
		string jobDir = Path.Combine(JobOutputDirectory, PathUtils.NormalizeAsFileName(DateTime.Now.ToString(), PathUtils.NameKind.FileName));
		// The log and the report sit beside the job folder, not inside it, so they survive its
		// deletion below.
		string responseFile = Path.ChangeExtension(jobDir, ".log");

		try
		{
			HostHelpers.TryPostToDispatcher(() => HostHelpers.AppServices.ProjectRegistry?.SetStatusText("Downloading coverage files..."));

			Directory.CreateDirectory(jobDir);

			int index = 0;
			string jobFile = Path.Combine(jobDir, "job.txt");
			LogLine("Downloading coverage files...");
			// Both connections are opened once and shared by every directory set, then disposed
			// before conversion starts.
			using (var fs = File.CreateText(jobFile))
			using (var targetConnection = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(targetHost, AccessFlags8.None, null))
			using (var nativeConnection = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(buildHost, AccessFlags8.None, null))
			{
				foreach (var set in _DirectorySets)
				{
					// Each set gets its own folder named 001, 002 and so on, because index is
					// incremented before formatting.
					string setOut = Path.Combine(jobDir, string.Format("{0:d3}", ++index));

					Directory.CreateDirectory(setOut);

					LogLine(string.Format("Directory set #{0}", index));
					LogLine("\tBuild-time directory: " + set.BuildTimeDirectoryOnBuildMachine);
					LogLine("\tRuntime directory: " + set.RunTimeDirectoryOnTarget);
					LogLine("\tFinal job directory: " + setOut);

					GenerateGcovFilesInDirectory(setOut, set, nativeConnection, targetConnection);

					var items = Directory.GetFiles(setOut, "*", SearchOption.AllDirectories);
					var jobStrings = WriteCoverageFiles(items, fs, set.BaseDirectoryOnWindowsMachine);
					LogLine(string.Format("Built {0} .gcov files", jobStrings.Length));

					HostHelpers.TryPostToDispatcher(() => HostHelpers.AppServices.ProjectRegistry.SetStatusText(null, -1, -1));
				}
			}

			HostHelpers.TryPostToDispatcher(() => HostHelpers.AppServices.ProjectRegistry.SetStatusText("Building coverage report..."));

			string resultFile = Path.ChangeExtension(jobDir, ReportExtension);
			// job.txt lists the coverage files of all sets; a missing result file counts as
			// failure, so jobLog stays null.
			ConvertGcovFile(jobFile, resultFile);
			if (!File.Exists(resultFile))
				throw new Exception("Coverage report file was not created");

			// The log is written here on success; on failure it is written in the catch block
			// together with the error message.
			File.WriteAllText(responseFile, outputBuilder.ToString());
			jobLog = resultFile;
		}
		catch (Exception ex)
		{
			outputBuilder.AppendLine("Failed to create the report: " + ex.ToString());
			try
			{
				File.WriteAllText(responseFile, outputBuilder.ToString());
			}
			catch
			{
			}
			Logger.Log2.ReportExceptionWithoutDialog(ex, "failed to build code coverage report");
		}

		try
		{
			// Runs after success and failure alike; raw files are removed unless the user setting
			// keeps them, and any delete error is ignored.
			if (!HostHelpers.AppServices.AppSettings.Common.Profiling.KeepRawCoverageReports)
				Directory.Delete(jobDir, true);
		}
		catch
		{
		}

		HostHelpers.TryPostToDispatcher(() =>
		{
			// jobLog holds the report path only when every step succeeded; otherwise the saved log
			// is opened, if writing it worked.
			if (jobLog != null)
			{
				HostHelpers.AppServices.ProjectRegistry.SetStatusText("Coverage report created: " + jobLog);
				HostHelpers.AppServices.ProjectRegistry.OpenCoverageReport(jobLog, baseDirectory);
			}
			else
			{
				HostHelpers.AppServices.ProjectRegistry.SetStatusText("Failed to build a coverage report");
				if (File.Exists(responseFile))
					HostHelpers.AppServices.ProjectRegistry.OpenFile(responseFile, -1, -1, ExportFlags.Default);
			}
		});
	}

	/// <summary>
	/// Relates a renamed .gcda path to its new path by their differing leading folders, so that
	/// other files under the same folder can be moved the same way.
	/// </summary>
	struct PathMapping
	{
		public readonly string SourcePrefix, TargetPrefix;

		public bool IsValid => SourcePrefix != null && TargetPrefix != null;

		public PathMapping(string a, string b)
		{
			string[] fa = a.Split('/'), fb = b.Split('/');
			int t = 0;

			// Counts matching path components from the end. For a = "obj/Debug/src/main.gcda" and
			// b = "build/src/main.gcda", main.gcda and src match, Debug vs build stops the loop at
			// t = 2.
			int c = Math.Min(fa.Length, fb.Length);
			for (t = 0; t < c; t++)
			{
				if (fa[fa.Length - 1 - t] != fb[fb.Length - 1 - t])
					break;
			}

			// Continuing the example, SourcePrefix becomes "obj/Debug/" and TargetPrefix "build/";
			// when no leading folders remain, "/" is trimmed to an empty prefix.
			SourcePrefix = (string.Join("/", fa.Take(fa.Length - t).ToArray()) + "/").TrimStart('/');
			TargetPrefix = (string.Join("/", fb.Take(fb.Length - t).ToArray()) + "/").TrimStart('/');
		}

		public bool TryRemap(string fileInBuildMachine, out string fileInRuntimeMachine)
		{
			// A default instance has null prefixes and never remaps. For instance
			// "obj/Debug/src/util.gcda" becomes "build/src/util.gcda".
			if (IsValid && fileInBuildMachine?.StartsWith(SourcePrefix) == true)
			{
				fileInRuntimeMachine = TargetPrefix + fileInBuildMachine.Substring(SourcePrefix.Length);
				return true;
			}
			fileInRuntimeMachine = null;
			return false;
		}
	}

	private void GenerateGcovFilesInDirectory(string localDir, CoverageDirectorySet set, TargetController nativeConnection, TargetController targetConnection)
	{
		string[] gcdaFiles = null;

		string buildDirectory = set.BuildTimeDirectoryOnBuildMachine;
		// With a runtime directory, counters come from the target and are matched to notes on the
		// build machine; without one, the .gcda files are expected in the build directory itself.
		if (set.RunTimeDirectoryOnTarget != null)
		{
			var cfg2 = new DeploymentPlan()
			{
				Target = localDir,
				Destination = set.RunTimeDirectoryOnTarget,
				Source = SyncDirection.Download,
				Excludes = PathMask.FromRules(new string[] { "*.gcda" }, false),
				OverwriteTrigger = QuickSyncOverwriteTrigger.Stat,
				Options = OverwriteMode.IfChanged
			};

			var res = targetConnection.SyncDirectoryWithReporter(cfg2, null, null, null);
			LogLine("Synchronized GCDA files: " + res.ToString());

			gcdaFiles = LocateRemoteFiles(null, localDir, "*.gcda");
			LogLine($"Found {gcdaFiles.Length} .gcda files in {localDir}");

			var gcnoFiles = LocateRemoteFiles(nativeConnection, buildDirectory, "*.gcno");
			LogLine($"Found {gcnoFiles.Length} .gcno files in {buildDirectory}");
			// The alternative note folder is tried only when counters exist but the build
			// directory has no .gcno at all.
			if (gcdaFiles.Length != 0 &&  gcnoFiles.Length == 0 && set.AlternativeNoteFileDirectoryOnBuildMachine != null)
			{
				gcnoFiles = LocateRemoteFiles(nativeConnection, set.AlternativeNoteFileDirectoryOnBuildMachine, "*.gcno");
				buildDirectory = set.AlternativeNoteFileDirectoryOnBuildMachine;
				LogLine($"Found {gcnoFiles.Length} .gcno files in {buildDirectory}");
			}

			MapGcdaFilesToGcnoNamesIfNecessary(localDir, gcdaFiles, gcnoFiles);

			if (!nativeConnection.IsLocal)
			{
				// Reuses the plan with its mask, pointed at buildDirectory and reversed to upload,
				// so the renamed local .gcda files reach the folder holding the .gcno files.
				cfg2.Destination = buildDirectory;
				cfg2.Source = SyncDirection.Upload;
				res = nativeConnection.SyncDirectoryWithReporter(cfg2, null, null, null);
				LogLine("Uploaded GCDA files to build target: " + res.ToString());
			}
		}
		else
		{
			gcdaFiles = LocateRemoteFiles(nativeConnection, set.BuildTimeDirectoryOnBuildMachine, "*.gcda");
			LogLine($"Found {gcdaFiles.Length} .gcda files in {set.BuildTimeDirectoryOnBuildMachine}");
		}

		// A local build machine is handled entirely in localDir: notes are copied in beside the
		// counters, keeping their relative paths, and gcov runs there.
		if (nativeConnection.IsLocal)
		{
			if (buildDirectory == null)
				throw new Exception("Could not find a Windows directory for the coverage project");

			string[] gcnoFilesToCopy = Directory.GetFiles(buildDirectory, "*.gcno", SearchOption.AllDirectories);
			LogLine($"Found {gcnoFilesToCopy.Length} .gcno files in {buildDirectory}");

			foreach (var src in gcnoFilesToCopy)
			{
				string relativePath = PathUtils.MakeRelativePath(buildDirectory, src);
				File.Copy(src, Path.Combine(localDir, relativePath));
			}

			RunGcovInDirectory(nativeConnection, localDir, gcdaFiles);
		}
		else
		{
			// Remotely, gcov runs in the build directory and its output is then downloaded into
			// localDir.
			RunGcovInDirectory(nativeConnection, buildDirectory, gcdaFiles);

			var cfg2 = new DeploymentPlan()
			{
				Target = localDir,
				Destination = buildDirectory,
				Source = SyncDirection.Download,
				Excludes = PathMask.FromRules(new string[] { "*.gcov", "*.gcov.json.gz" }, false),
				OverwriteTrigger = QuickSyncOverwriteTrigger.Stat,
				Options = OverwriteMode.IfChanged
			};
			var res = nativeConnection.SyncDirectoryWithReporter(cfg2, null, null, null);
			LogLine("Synchronized GCOV files: " + res.ToString());
		}
	}

	/// <summary>
	/// Renames each .gcda to its single same-named .gcno counterpart's path and learns prefix
	/// mappings from those moves. Files with several candidates are moved afterwards by the first
	/// learned mapping that applies, and those with none, or with no applicable mapping, keep their
	/// paths.
	/// </summary>
	private void MapGcdaFilesToGcnoNamesIfNecessary(string localDir, string[] gcdaFiles, string[] gcnoFiles)
	{
		// Notes are grouped by bare file name, ignoring case, so one name can map to several .gcno
		// paths in different folders.
		var gcnoDict = gcnoFiles.GroupBy(a => PathHelper.GetFileName(a)).ToDictionary(a => a.Key, a => a.ToArray(), StringComparer.InvariantCultureIgnoreCase);

		List<int> nonMappableFiles = new List<int>();
		HashSet<PathMapping> mappings = new HashSet<PathMapping>();
		for (int i = 0; i < gcdaFiles.Length; i++)
		{
			string keyName = PathHelper.ChangeExtensionFromKnownSet(PathHelper.GetFileName(gcdaFiles[i]), ".gcno");
			if (!gcnoDict.TryGetValue(keyName, out var candidates) || candidates.Length == 0)
				LogLine("Could not find a .gcno file matching " + gcdaFiles[i]);
			else if (candidates.Length == 1)
			{
				var mapped = MapGcdaIfNecessary(localDir, ref gcdaFiles[i], PathHelper.ChangeExtensionFromKnownSet(candidates[0], ".gcda"));
				if (mapped.IsValid)
					mappings.Add(mapped);
			}
			else
				nonMappableFiles.Add(i);
		}

		// HashSet collapses equal mappings, since struct equality compares both prefixes; the
		// first matching one in enumeration order wins.
		foreach (int nonMappable in nonMappableFiles)
			foreach (var correlation in mappings)
			{
				if (correlation.TryRemap(gcdaFiles[nonMappable], out var mapped))
				{
					MapGcdaIfNecessary(localDir, ref gcdaFiles[nonMappable], mapped);
					break;
				}
			}
	}

	/// <summary>
	/// Updates the caller's array element through ref, so later remapping and gcov see the new
	/// name. A default mapping is returned when the names are already equal.
	/// </summary>
	PathMapping MapGcdaIfNecessary(string dir, ref string gcdaFile, string mappedFile)
	{
		if (gcdaFile != mappedFile)
		{
			string newPath = Path.Combine(dir, mappedFile);
			Directory.CreateDirectory(Path.GetDirectoryName(newPath));
			// An existing file is removed first, as File.Move fails when the destination exists.
			if (File.Exists(newPath))
				File.Delete(newPath);
			File.Move(Path.Combine(dir, gcdaFile), newPath);
			var res = new PathMapping(gcdaFile, mappedFile);
			gcdaFile = mappedFile;
			return res;
		}
		return default(PathMapping);
	}

	private string[] LocateRemoteFiles(TargetController connection, string directory, string filter)
	{
		// Null stands for the local file system; results are relative to directory with forward
		// slashes, matching the remote listing's form.
		if (connection == null || connection.IsLocal)
			return Directory.GetFiles(directory, filter, SearchOption.AllDirectories).ArraySelect(f => PathUtils.MakeRelativePath(directory, f).Replace('\\', '/'));

		if (connection.Backend is IHostConnectionInfo hostInfo)
		{
			// The whole tree is listed and its files are then matched by name, as the local branch
			// above matches them.
			var res = HostHelpers.AppServices.HostConnectionFactory.ListDirectory(hostInfo.HostName, directory, null, OverwriteMode.Default, null);
			var mask = PathMask.FromRules(new string[] { filter }, false)[0];
			// A failed listing yields an empty array rather than null.
			return res?.Root?.AllPaths.Where(mask.Matches).ToArray() ?? new string[0];
		}
		throw new Exception($"Don't know how to enumerate {filter} files on non-SSH target ({connection.RemoteSettings?.UserFriendlyHostName})");
	}

	private void RunGcovInDirectory(TargetController connection, string directory, string[] files)
	{
		// No counters means no cleanup and no gcov runs.
		if (files.Length == 0)
			return;

		// Clears earlier .gcov output in the directory before gcov writes new files.
		connection.Succeeds("find", ". | grep \\.gcov | xargs rm", directory, null, null, -1, CommandFlags.None);

		for (int i = 0; i < files.Length; i++)
		{
			HostHelpers.TryPostToDispatcher(() => HostHelpers.AppServices.ProjectRegistry.SetStatusText("Running gcov...", i, files.Length));
			// Each file is processed separately; a failure is logged and the loop goes on with the
			// next file.
			if (!connection.Succeeds(gcovPath, "-i \"" + files[i] + "\"", directory, null, null, -1, CommandFlags.None))
				LogLine($"GCov failed: cd {directory} && {gcovPath} -i \"{files[i]}\" exited with an error");
		}
	}

	/// <summary>
	/// Moves every matching file from subfolders into root; on a name clash the first file moved
	/// stays and later ones are left in place.
	/// </summary>
	static void MoveFilesAlongTree(string root, string searchPattern)
	{
		foreach (var f in Directory.GetFiles(root, searchPattern, SearchOption.AllDirectories))
		{
			string d = Path.GetDirectoryName(f);
			if (StringComparer.InvariantCultureIgnoreCase.Compare(d, root) != 0)
			{
				string dstPath = Path.Combine(root, Path.GetFileName(f));
				if (!File.Exists(dstPath))
					File.Move(f, dstPath);
			}
		}
	}

	public void Execute()
	{
		GenerateReport();
	}
}
