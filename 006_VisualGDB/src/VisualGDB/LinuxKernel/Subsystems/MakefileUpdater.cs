using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDBExtensibility;

/// <summary>
/// Keeps the object list of a kernel module's Makefile (KERNEL_MODULE_OBJECT_FILE_LIST) in step
/// with the module's C sources: a source "src/foo.c" gives the object "src/foo.o", relative to the
/// Makefile's folder. Kbuild builds each listed object from the source of the same name.
/// </summary>
internal class MakefileUpdater : IUpdateableMakeFile
{
	public const string ObjectListVariable = "KERNEL_MODULE_OBJECT_FILE_LIST";

	readonly Makefile _Makefile;

	public MakefileUpdater(string makefilePath, string makefileContent = null)
	{
		string[] lines = makefileContent?.Replace("\r\n", "\n").Split('\n');
		_Makefile = new Makefile(makefilePath, lines);
	}

	public event BasicLineHandler DiagnosticLineReceived;

	public bool SupportsProjectReferences => false;

	public bool SupportsExcludedSources => true;

	/// <summary>
	/// The object of a source file as the Makefile lists it: relative to the Makefile's folder,
	/// with forward slashes and the ".o" extension.
	/// </summary>
	string ToObjectPath(string sourceFile)
	{
		string directory = Path.GetDirectoryName(_Makefile.FilePath);
		string path = sourceFile;
		if (directory != null && Path.IsPathRooted(sourceFile))
			path = MeldeTia.Tools.PathUtils.GetRelativePath(directory, sourceFile, true);
		return Path.ChangeExtension(path.Replace('\\', '/'), ".o");
	}

	/// <summary>
	/// Writes the objects of the C sources that are not excluded into the object list (adding the
	/// variable when the Makefile has none) and saves the Makefile when the list changed. Other
	/// files (headers, the Makefile itself) are not built on their own and are left out.
	/// </summary>
	public bool UpdateIfNeeded(List<string> allSourceFiles, List<string> excludedSourceFiles, List<object> explicitlyAddedReferencedProjects, List<string> allExcludedFiles)
	{
		var excluded = new HashSet<string>((excludedSourceFiles ?? new List<string>()).Concat(allExcludedFiles ?? new List<string>()), StringComparer.InvariantCultureIgnoreCase);
		string[] wanted = (allSourceFiles ?? new List<string>())
			.Where(f => f.EndsWith(".c", StringComparison.InvariantCultureIgnoreCase) && !excluded.Contains(f))
			.Select(ToObjectPath)
			.Distinct(StringComparer.InvariantCultureIgnoreCase)
			.ToArray();

		string[] current = _Makefile.GetVariableWords(ObjectListVariable);
		if (current != null && current.SequenceEqual(wanted, StringComparer.InvariantCultureIgnoreCase))
			return false;

		if (explicitlyAddedReferencedProjects != null && explicitlyAddedReferencedProjects.Count > 0)
			DiagnosticLineReceived?.Invoke("Referenced projects are not added to " + Path.GetFileName(_Makefile.FilePath) + ": a kernel module links only its own objects.");

		_Makefile.SetVariable(ObjectListVariable, string.Join(" ", wanted), Makefile.AssignmentKind.Simple);
		_Makefile.Save();
		DiagnosticLineReceived?.Invoke(string.Format("Updated the object list in {0} ({1} files).", _Makefile.FilePath, wanted.Length));
		return true;
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// Hands out a MakefileUpdater for the kernel module's Makefile when the project's sources
	/// change.
	/// </summary>
	public class Updater : IMakeFileUpdater
	{
		readonly string _MakefilePath;

		public Updater(string makefilePath)
		{
			_MakefilePath = makefilePath;
		}

		public string MakeFileName => Path.GetFileName(_MakefilePath);

		/// <summary>
		/// Only the module's own Makefile is updated.
		/// </summary>
		public bool IsSupportedMakeFile(string fileName)
		{
			return !string.IsNullOrEmpty(fileName) && Path.GetFileName(fileName).Equals(MakeFileName, StringComparison.InvariantCultureIgnoreCase);
		}

		public IUpdateableMakeFile BeginUpdating(string relativeMakeFile, string makeFileFullPath, string makeFileContent)
		{
			return new MakefileUpdater(makeFileFullPath ?? _MakefilePath, makeFileContent);
		}

		/// <summary>Objects are listed relative to the Makefile, never through variables.</summary>
		public bool PerformsPathSubstitution => false;

		public string PerformPathSubstitution(string pathToSubstitute) => null;

		/// <summary>A kernel module references no other project's Makefile.</summary>
		public string TryFindMakefileForReferencedProject(object explicitlyAddedReference) => null;
	}
}
