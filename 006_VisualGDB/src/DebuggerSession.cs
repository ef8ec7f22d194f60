/*
 * Maps source paths that callers pass in onto the file paths the session already knows, then uses
 * the matched form for line-address lookups. Paths are compared after converting backslashes,
 * collapsing doubled separators and parent segments, and turning "/c/..." into "c:/...". Symbol
 * lookups go through the breakpoint manager's provider. The constructor builds the helper objects,
 * and some of them exist only when the settings ask for them.
 */
using GDBController;
using MeldeTia;
using System;
using System.Collections.Generic;
using System.IO;
using MeldeTia.Tools;

public partial class DebuggerSession : GdbSessionBase
{
	public readonly BreakpointManager Options;
	public readonly SignalManager Signals;
	StopWorkaround stopWorkaround;
	BreakpointManager.Breakpoint2 current;
	RegisterState cachedType;

	bool? initialized;

	public EventHandler<ResultEventArgs> VariableUpdated;
	public MemoryReadHook readHook;
	bool isLoaded;
	public StackFrameCache Steps;


	public bool Initialized;
	private bool paused;
	private readonly bool isAsync;

	public virtual bool IsLocal { get { return false; } }

	#region path conversion utilities
	public const string AnonymousStructLabel = "<anonymous struct>";
	public const string ReturnedValueMarker = "[returned value]";

	/// <summary>
	/// Keeps a leading "//" so that a UNC-style root survives the collapsing of doubled slashes.
	/// Example: "a//b/../c" becomes "a/b/../c", and then the "b/../" segment is removed, giving
	/// "a/c".
	/// </summary>
	static string NormalizePath(string path, bool collapseParents, bool convertBackslashes)
	{
		if (path == null)
			return "";
		if (convertBackslashes)
			path = path.Replace('\\', '/');
		var prefix = "";
		if (path.StartsWith("//"))
		{
			prefix = "//";
			path = path.Substring(2);
		}
		var result = path;
		do
		{
			path = result;
			result = path.Replace("//", "/");
		} while (result != path);
		if (collapseParents)
			while (true)
			{
				var parentIndex = result.IndexOf("/..");
				if (parentIndex == -1) break;
				var segmentStart = result.LastIndexOf('/', parentIndex - 1);
				if (segmentStart == -1) break;
				result = result.Remove(segmentStart + 1, parentIndex - segmentStart + 3);
			}
		return prefix + result;
	}

	static string ToForwardSlashes(string path)
	{
		if (path != null)
			path = path.Replace('\\', '/');
		return path;
	}

	static string ToDriveLetterPath(string path)
	{
		// "/c/src" becomes "c:/src". Any other string, including null, is returned as it is.
		if (path != null && path.Length >= 3 && path[0] == '/' && path[2] == '/')
			return path[1] + ":" + path.Substring(2);
		return path;
	}

	public string ResolveSourcePath(string path)
	{
		// Matching ignores case as soon as any known path looks like Windows or Cygwin, that is,
		// it starts with "/cygdrive" or has a colon as its second character.
		RefreshSourceFiles(); var ignoreCase = false;
		foreach (var entry in base.FullPathMap)
		{
			if (entry.Value.StartsWith("/cygdrive") || (entry.Value.Length >= 2 && entry.Value[1] == ':'))
			{
				ignoreCase = true;
				break;
			}
		}

		var comparer = ignoreCase ? StringComparer.InvariantCultureIgnoreCase : StringComparer.InvariantCulture;
		var forwardSlashPath = ToForwardSlashes(path);
		var normalizedPath = NormalizePath(path, true, true);
		var fileName = Path.GetFileName(path);
		foreach (KeyValuePair<string, string> entry in base.FullPathMap)
		{
			// Candidates whose file name differs are skipped first, so the costlier comparisons
			// below run only on entries with the same name.
			var candidate = NormalizePath(entry.Value, true, true);
			if (comparer.Compare(PathHelper.GetFileName(candidate.Replace('\\', '/')), fileName) != 0) continue;

			if (comparer.Compare(candidate, forwardSlashPath) == 0)
				return entry.Value;
			if (comparer.Compare(candidate, normalizedPath) == 0 || comparer.Compare(ToDriveLetterPath(candidate), ToDriveLetterPath(normalizedPath)) == 0 || comparer.Compare(PathHelper.NormalizeUnixPath(candidate), ToDriveLetterPath(normalizedPath)) == 0)
				return entry.Value;
		}

		// No known file matched under any of the normalised forms.
		return null;
	}
	#endregion

	public override bool TryGetLineAddress(string file, int line, out ulong start, out ulong end)
	{
		// The exact path is tried first, so resolution runs only when the caller's spelling is not
		// already known.
		if (base.TryGetLineAddress(file, line, out start, out end))
			return true;

		var resolvedPath = ResolveSourcePath(file);
		if (resolvedPath != null)
			return base.TryGetLineAddress(resolvedPath, line, out start, out end);

		return false;
	}

	/// <summary>The loaded module whose file is path; null when none is loaded from there.</summary>
	public override Symbol FindSymbolByName(string path)
	{
		return Options?.Provider?.FindBreakpointByPath(path);
	}

	/// <summary>The loaded module whose range holds address; null when none does.</summary>
	public override Symbol FindSymbolByAddress(ulong address)
	{
		return Options?.Provider?.FindBreakpointByAddress(address);
	}

	readonly List<BreakpointRequest2> breakpointRequests = new List<BreakpointRequest2>();

	internal ExecutionState execState = new ExecutionState() { IsActive = true, IsLocked = false };

	List<SourceEntry2> sourceEntries = new List<SourceEntry2>();

	public readonly BreakpointCache notifier = new BreakpointCache();

	public string currentFrame = "$pc";

	/// <summary>
	/// Splits "name value" text: group 1 is the first token without blanks, group 2 is the rest
	/// after the whitespace, for example "rax  0x10" gives "rax" and "0x10".
	/// </summary>
	SerializableRegex nameValueRegex = new SerializableRegex(@"^([^ \t]+)[ \t]+([^ \t].*)$");

	public DebuggerSession(VisualGDBProjectHelpers.GDBSettings settings, MiPatterns patterns)
		: base(patterns)
	{
		if (settings != null)
			this.Settings = settings;
		Options = new BreakpointManager(this);
		// Subscribing here needs Options, so it has to come after Options is built.
		CommandSending += Options.AdjustStepCommand;
		if (settings == null || !settings.DisableSignals)
			Signals = new SignalManager(this);
		Steps = new StackFrameCache(this);
		// stopWorkaround exists only when smart stepping is enabled, and is null otherwise.
		if (settings != null && settings.EnableSmartStepping)
			stopWorkaround = new StopWorkaround();
	}
}
