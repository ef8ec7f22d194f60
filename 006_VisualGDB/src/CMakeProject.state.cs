using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VisualGDB.Core.CMakeClient;
using MeldeTia.Tools;

/// <summary>
/// The state a CMake project keeps between loads of its code model: the root of its tree, the
/// configuration VS has made active, where the sources are, how far loading got, the analyzer that
/// edits its CMake files and the cached code model.
/// </summary>
internal partial class CMakeProject
{
	/// <summary>The header extensions discovery looks for when the project names none (as the build property page shows them).</summary>
	const string DefaultHeaderExtensions = ".h;.hpp;.hxx;.inc";

	/// <summary>
	/// The variables the debugged target is passed in: $(SelectedCMakeTarget) is its path,
	/// $(SelectedCMakeTargetArgs) its arguments and $(SelectedCMakeTargetLaunchDir) its working
	/// directory.
	/// </summary>
	public const string SelectedTargetPathVariable = "SelectedCMakeTarget";
	public const string SelectedTargetArgsVariable = "SelectedCMakeTargetArgs";
	public const string SelectedTargetLaunchDirVariable = "SelectedCMakeTargetLaunchDir";

	/// <summary>The configuration VS has made active; null until it sets one.</summary>
	CMakeBuildConfiguration _ActiveConfiguration;

	/// <summary>The source directory of the last configure run, as CMake sees it.</summary>
	string _SourceDirectory;

	/// <summary>How far loading the code model got, and whether the model is final.</summary>
	StatusMessage _Status;

	/// <summary>Where loading the code model stands now (its mode is one of BuildMode).</summary>
	internal StatusMessage LoadStatus => _Status;

	/// <summary>Finds and edits the CMake statements behind the targets of the code model.</summary>
	CMakeSubsystemBase _CodeModelAnalyzer;

	/// <summary>The code model last loaded (from CMake or from the cache); see CodeModelCache.</summary>
	CMakeServerProject.ConfigureReport _CodeModelCache;

	/// <summary>The per-target settings (debug, deployment, headers), keyed by target name; the target nodes' settings pages edit them.</summary>
	public Dictionary<string, VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings> TargetSettings => _TargetSettings;

	/// <summary>Finds and edits the CMake statements behind a target (the target nodes' edits go through it).</summary>
	public CMakeSubsystemBase CodeModelProxy => _CodeModelAnalyzer;

	/// <summary>The startup target as the project's properties window edits it (a choice among the executable targets).</summary>
	public CompilerOption StartupTargetSelector => _StartupTargetProperties;

	/// <summary>
	/// Finds the headers the IntelliSense engine misses on the build machine: only projects built
	/// on another machine have such headers. The include directories the targets of the code
	/// model use are looked up there; null when there is nothing to look in.
	/// </summary>
	public GalleRio.CppEngine.IRemoteFileLocator TryCreateRemoteFileLocator()
	{
		var context = ActiveContext;
		if (context == null || !context.HasValidPrimaryHost)
			return null;

		string[] includeDirectories = (CodeModelCache?.CodeModel?.AllTargets).EnsureNotNull()
			.SelectMany(t => t.fileGroups.EnsureNotNull())
			.SelectMany(g => g.includePath.EnsureNotNull())
			.Select(i => i.path)
			.Where(p => !string.IsNullOrEmpty(p))
			.Distinct()
			.ToArray();
		if (includeDirectories.Length == 0)
			return null;

		var entries = context.GetRemoteIncludeDirectories(includeDirectories, out var host);
		if (entries == null || host == null)
			return null;
		return new MissingHeaderLocator(host, entries, context);
	}

	/// <summary>Saves the settings that were changed in memory but not written yet (tree view options...).</summary>
	internal void RetryPendingSave()
	{
		if (!HasUnsavedChanges)
			return;
		RequestConfigurationFileUpdate();
		HasUnsavedChanges = false;
	}

	/// <summary>
	/// The per-target settings this project edits are put back into the project-mode settings
	/// before the settings file is saved (the tree view options are kept there already).
	/// </summary>
	public override void RequestConfigurationFileUpdate()
	{
		CMakeSettings.ProjectModeSettings.TargetSpecificSettings = _TargetSettings.Values.ToArray();
		base.RequestConfigurationFileUpdate();
	}

	private partial class CodeModelSourceProvider
	{
		readonly CMakeProject _Project;
		readonly CMakeServerClient.Message.Reply.CodeModel _CodeModel;
		readonly ProjectContext4 _Context;
		/// <summary>The local copies of the build machine's directories (null for a local build); tells toolchain headers apart.</summary>
		readonly BuildHelpers.CacheEntry _HostInfo;
	}

	/// <summary>
	/// Finds the files of one resource directory of a target: the directory is given relative to the
	/// target's source directory, and its file masks (wildcards separated by ';') pick the files.
	/// </summary>
	private partial class ResourceHeaderDiscovery
	{
		readonly List<Regex> _Patterns;
		/// <summary>The directory definition and the target it was given for; CreateReference hands both on.</summary>
		readonly ResourceDirectoryReference _Directory;
		readonly CMakeServerClient.Message.Reply.CodeModel.Target _Target;

		public ResourceHeaderDiscovery(PathMatcher matcher, ResourceDirectoryReference directory, CMakeServerClient.Message.Reply.CodeModel.Target target)
			: base(matcher, new[] { matcher.d(directory.RelativePath ?? "") }, directory.IncludeSubdirectories)
		{
			_Directory = directory;
			_Target = target;
			_Patterns = (directory.FileMasks ?? "").Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries)
				.Select(m => m.Trim())
				.Where(m => m != "" && m != "*" && m != "*.*")
				.Select(WildcardToRegex)
				.ToList();
		}

		/// <summary>A file mask ("*.h", "res_??.bin") as a whole-name, case-insensitive pattern.</summary>
		static Regex WildcardToRegex(string mask)
		{
			string pattern = "^" + Regex.Escape(mask).Replace("\\*", ".*").Replace("\\?", ".") + "$";
			return new Regex(pattern, RegexOptions.IgnoreCase);
		}
	}
}
