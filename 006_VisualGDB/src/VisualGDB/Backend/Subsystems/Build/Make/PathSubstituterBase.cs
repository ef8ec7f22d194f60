using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDBExtensibility;

namespace VisualGDB.Backend.Subsystems.Build.Make
{
	/// <summary>
	/// Keeps the source list of a GNU makefile in step with the project: the files are written to
	/// the makefile's SOURCEFILES variable relative to the makefile's directory, with forward
	/// slashes. Derived updaters can write some paths through variables instead
	/// (PerformPathSubstitution), e.g. files of a board support package as $(BSP_ROOT)/...
	/// </summary>
	public class PathSubstituterBase : IMakeFileUpdater
	{
		public const string SourceFilesVariable = "SOURCEFILES";

		/// <summary>
		/// The directory the makefile's relative paths start from.
		/// </summary>
		protected readonly string SourceDirectory;

		public PathSubstituterBase(string sourceDirectory)
		{
			SourceDirectory = sourceDirectory;
		}

		/// <summary>Any file name: the makefile is the one the project names.</summary>
		public string MakeFileName => null;

		/// <summary>
		/// Makefiles ("Makefile", "GNUmakefile", "*.mak", "*.mk"); other project files are skipped.
		/// </summary>
		public virtual bool IsSupportedMakeFile(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				return false;
			string name = Path.GetFileName(fileName);
			string ext = Path.GetExtension(fileName);
			return name.Equals("Makefile", StringComparison.InvariantCultureIgnoreCase)
				|| name.Equals("GNUmakefile", StringComparison.InvariantCultureIgnoreCase)
				|| ext.Equals(".mak", StringComparison.InvariantCultureIgnoreCase)
				|| ext.Equals(".mk", StringComparison.InvariantCultureIgnoreCase);
		}

		public IUpdateableMakeFile BeginUpdating(string relativeMakeFile, string makeFileFullPath, string makeFileContent)
		{
			string[] lines = makeFileContent?.Replace("\r\n", "\n").Split('\n');
			return new MakefileSourceList(this, new Makefile(makeFileFullPath, lines));
		}

		/// <summary>True when PerformPathSubstitution rewrites some paths.</summary>
		public virtual bool PerformsPathSubstitution => false;

		/// <summary>
		/// The path written with a variable instead of relative to the makefile; null keeps it
		/// relative.
		/// </summary>
		public virtual string PerformPathSubstitution(string absolutePath) => null;

		/// <summary>Referenced projects are not built by this makefile.</summary>
		public string TryFindMakefileForReferencedProject(object explicitlyAddedReference) => null;

		/// <summary>
		/// How a source file is written in the makefile.
		/// </summary>
		protected internal string ToMakefilePath(string file)
		{
			string absolute = Path.IsPathRooted(file) || string.IsNullOrEmpty(SourceDirectory) ? file : Path.Combine(SourceDirectory, file);
			if (PerformsPathSubstitution)
			{
				string substituted = PerformPathSubstitution(absolute);
				if (substituted != null)
					return substituted.Replace('\\', '/');
			}

			string result = absolute;
			if (!string.IsNullOrEmpty(SourceDirectory))
			{
				string root = Path.GetFullPath(SourceDirectory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
				string full = Path.GetFullPath(absolute);
				if (full.StartsWith(root, StringComparison.InvariantCultureIgnoreCase))
					result = full.Substring(root.Length);
				else
					result = MakeRelative(root, full);
			}
			return result.Replace('\\', '/');
		}

		static string MakeRelative(string root, string full)
		{
			try
			{
				var relative = new Uri(root).MakeRelativeUri(new Uri(full));
				return Uri.UnescapeDataString(relative.ToString());
			}
			catch
			{
				return full;
			}
		}

		/// <summary>
		/// The makefile being updated.
		/// </summary>
		class MakefileSourceList : IUpdateableMakeFile
		{
			readonly PathSubstituterBase _Owner;
			readonly Makefile _Makefile;

			public MakefileSourceList(PathSubstituterBase owner, Makefile makefile)
			{
				_Owner = owner;
				_Makefile = makefile;
			}

			public event BasicLineHandler DiagnosticLineReceived;

			public bool SupportsProjectReferences => false;

			public bool SupportsExcludedSources => true;

			/// <summary>
			/// Writes the sources that are not excluded into SOURCEFILES (adding the variable when
			/// the makefile has none) and saves the makefile when the list changed.
			/// </summary>
			public bool UpdateIfNeeded(List<string> allSourceFiles, List<string> excludedSourceFiles, List<object> explicitlyAddedReferencedProjects, List<string> allExcludedFiles)
			{
				var excluded = new HashSet<string>((excludedSourceFiles ?? new List<string>()).Concat(allExcludedFiles ?? new List<string>()).Select(f => _Owner.ToMakefilePath(f)), StringComparer.InvariantCultureIgnoreCase);
				var wanted = (allSourceFiles ?? new List<string>()).Select(f => _Owner.ToMakefilePath(f)).Where(f => !excluded.Contains(f)).Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();

				var current = _Makefile.GetVariableWords(SourceFilesVariable);
				if (current != null && current.SequenceEqual(wanted, StringComparer.InvariantCultureIgnoreCase))
					return false;

				if (explicitlyAddedReferencedProjects != null && explicitlyAddedReferencedProjects.Count > 0)
					DiagnosticLineReceived?.Invoke("Referenced projects are not added to " + Path.GetFileName(_Makefile.FilePath) + ": build them separately.");

				_Makefile.SetVariable(SourceFilesVariable, string.Join(" ", wanted), Makefile.AssignmentKind.Simple);
				_Makefile.Save();
				DiagnosticLineReceived?.Invoke(string.Format("Updated the source list in {0} ({1} files).", _Makefile.FilePath, wanted.Length));
				return true;
			}

			public void Dispose()
			{
			}
		}
	}
}
