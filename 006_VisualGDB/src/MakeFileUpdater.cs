using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDBExtensibility;

/// <summary>
/// Keeps the sources of a CMake project's main target (its add_executable/add_library statement
/// in CMakeLists.txt) in step with the sources of the project, when the project lets the build
/// edit its CMakeLists.txt. Files in the build directory (generated ones) are never listed.
/// </summary>
internal class MakeFileUpdater : IMakeFileUpdater
{
	readonly string _CMakeListsPath;
	readonly string _MainTarget;
	readonly bool _ModifyMakefiles;
	readonly string _BinaryDirectory;

	public MakeFileUpdater(string cmakeListsPath, string mainTarget, bool modifyMakefiles, string binaryDirectory)
	{
		_CMakeListsPath = cmakeListsPath;
		_MainTarget = mainTarget;
		_ModifyMakefiles = modifyMakefiles;
		_BinaryDirectory = binaryDirectory;
	}

	public string MakeFileName => "CMakeLists.txt";

	/// <summary>Only the project's top CMakeLists.txt is updated.</summary>
	public bool IsSupportedMakeFile(string fileName)
	{
		if (!_ModifyMakefiles || string.IsNullOrEmpty(fileName))
			return false;
		try
		{
			return string.Equals(Path.GetFullPath(fileName), Path.GetFullPath(_CMakeListsPath), StringComparison.InvariantCultureIgnoreCase);
		}
		catch
		{
			return false;
		}
	}

	public IUpdateableMakeFile BeginUpdating(string relativeMakeFile, string makeFileFullPath, string makeFileContent)
	{
		return new CMakeListsFile(this, makeFileFullPath ?? _CMakeListsPath, makeFileContent);
	}

	/// <summary>Source paths are written relative to the CMakeLists.txt, never through variables.</summary>
	public bool PerformsPathSubstitution => false;

	public string PerformPathSubstitution(string pathToSubstitute) => null;

	/// <summary>Other projects are referenced by target names, not by their make files.</summary>
	public string TryFindMakefileForReferencedProject(object explicitlyAddedReference) => null;

	class CMakeListsFile : IUpdateableMakeFile
	{
		readonly MakeFileUpdater _Owner;
		readonly string _Path;
		readonly BuildFlagTypes _File;

		public CMakeListsFile(MakeFileUpdater owner, string path, string content)
		{
			_Owner = owner;
			_Path = path;
			_File = new BuildFlagTypes(path, content?.Replace("\r\n", "\n").Split('\n'));
		}

		public event BasicLineHandler DiagnosticLineReceived;

		public bool SupportsProjectReferences => false;

		public bool SupportsExcludedSources => true;

		bool IsInBuildDirectory(string file)
		{
			if (string.IsNullOrEmpty(_Owner._BinaryDirectory))
				return false;
			string buildDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_Path), _Owner._BinaryDirectory)).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			try
			{
				return Path.GetFullPath(file).StartsWith(buildDir, StringComparison.InvariantCultureIgnoreCase);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Lists the sources that are not excluded (and not in the build directory) in the main
		/// target's statement and saves the file when the list changed.
		/// </summary>
		public bool UpdateIfNeeded(List<string> allSourceFiles, List<string> excludedSourceFiles, List<object> explicitlyAddedReferencedProjects, List<string> allExcludedFiles)
		{
			if (!_Owner._ModifyMakefiles)
				return false;
			var target = _File.FindTarget(_Owner._MainTarget);
			if (target == null)
			{
				DiagnosticLineReceived?.Invoke("No target " + (_Owner._MainTarget ?? "") + " is defined in " + _Path + "; its sources are left as they are.");
				return false;
			}

			var excluded = new HashSet<string>((excludedSourceFiles ?? new List<string>()).Concat(allExcludedFiles ?? new List<string>()), StringComparer.InvariantCultureIgnoreCase);
			string baseDir = Path.GetDirectoryName(Path.GetFullPath(_Path));
			var wanted = (allSourceFiles ?? new List<string>())
				.Where(f => !excluded.Contains(f) && !IsInBuildDirectory(f) && !string.Equals(Path.GetFileName(f), "CMakeLists.txt", StringComparison.InvariantCultureIgnoreCase))
				.Select(f => Path.IsPathRooted(f) ? MeldeTia.Tools.PathUtils.GetRelativePath(baseDir, f, true) : f.Replace('\\', '/'))
				.Distinct(StringComparer.InvariantCultureIgnoreCase)
				.ToList();

			var listed = target.Command.Arguments.Skip(1).Where(a => !IsKeyword(a)).Select(a => a.Replace('\\', '/')).ToList();
			if (listed.SequenceEqual(wanted, StringComparer.InvariantCultureIgnoreCase))
				return false;

			_File.SetTargetSources(target, wanted);
			_File.Save();
			DiagnosticLineReceived?.Invoke(string.Format("Updated the sources of {0} in {1} ({2} files).", target.Name, _Path, wanted.Count));
			return true;
		}

		static bool IsKeyword(string argument) => argument == argument.ToUpperInvariant() && argument.All(c => char.IsLetter(c) || c == '_');

		public void Dispose()
		{
		}
	}
}
