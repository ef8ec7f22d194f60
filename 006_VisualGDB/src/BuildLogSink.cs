/*
 * Takes build output lines, runs them through optional filters, decodes them and tracks recursive
 * make directory changes, then hands them to toolchain-specific message parsers tried in priority
 * order. Results go to a formatted line sink, an advanced command runner, or both. A diagnostic
 * can span several lines, so it stays in a PendingMessage until its parser stops consuming lines;
 * stdout and stderr keep separate pending messages per scope. Matchers spot lines that open a
 * BuildContext, which sets the active scope. All line processing runs under one lock, and Apply
 * must be called for the project's own toolchain parsers to replace the GCC defaults.
 */
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.AdvancedBuildLogs;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Builder;
using VisualGDB.Interfaces;
using VisualGDB.ProjectEngine;
using BSPEngine;
using MeldeTia.Tools;
using MeldeTia;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

internal class BuildLogSink : IProjectBuildSink, IBuildOutputSink, IDisposable
{
	EventWaitHandle completionHandle;
	readonly IFormattedBuildLogLineSink lineSink;
	readonly IBuildCommandRunner advancedSink;
	/// <summary>
	/// When set, this replaces every other mapping step in MapSourcePath.
	/// </summary>
	string sourcePrefix;
	readonly RegularExpressionCollection.BuildMessageRegexes regexes;
	/// <summary>
	/// Created on the first AddLineFilter call; while null, WriteMessage skips the filtering step
	/// entirely.
	/// </summary>
	List<ITransformer> lineFilters;
	/// <summary>
	/// Set once a progress update has been posted, so Dispose knows to clear the status text.
	/// </summary>
	bool progressShown;
	string currentDirectory;
	/// <summary>
	/// Once set, it is never cleared, and ResolveFilePath stops using the directory stack for the
	/// rest of the sink's life.
	/// </summary>
	bool directoryStackBroken;
	/// <summary>
	/// Incremented only in PendingMessage.Flush, which needs a completion from the advanced sink;
	/// without one, this stays zero.
	/// </summary>
	int errorCount;
	ProjectContext4 project;
	/// <summary>
	/// Passed by ref to every matcher's Resolve; its Text takes precedence over the make directory
	/// stack when resolving relative paths.
	/// </summary>
	WrappedString resolvedDirectory;
	BuildContext activeContext;
	int activeContextPriority;
	BuildScopeBase activeScope;
	OutputChannels defaultChannels;
	/// <summary>
	/// Ensures the slow-regex warning is written at most once per sink.
	/// </summary>
	bool regexEngineChecked;
	/// <summary>
	/// Kept sorted by descending provider priority, so the first provider that accepts a line wins.
	/// </summary>
	List<SourceFileResolver> parsers = new List<SourceFileResolver>();
	List<ISymbolResolver> matchers = new List<ISymbolResolver>();
	List<string> directoryStack = new List<string>();
	object syncRoot = new object();

	/// <summary>
	/// An explicit advancedSink argument always wins. Otherwise one is resolved only when the log
	/// mode is not Regular and the request type is valid; a resolution failure is reported and
	/// leaves advancedSink null.
	/// </summary>
	public BuildLogSink(IFormattedBuildLogLineSink sink, BuildLogRequest request, EventWaitHandle completionHandle, bool reserved = false, IBuildCommandRunner advancedSink = null)
	{
		this.completionHandle = completionHandle;
		lineSink = sink;
		string templateFile = null;
		ProjectBuildLogMode? mode = request.LogMode;
		// A request without its own log mode uses the application-wide setting.
		if (mode == null)
			mode = HostHelpers.AppServices.AppSettings.AdvancedBuild.BuildLogMode;
		if (advancedSink != null)
			this.advancedSink = advancedSink;
		else if (mode.Value != ProjectBuildLogMode.Regular && request.RequestType != AdvancedBuildLogSinkRequestType.Invalid)
		{
			try
			{
				this.advancedSink = HostHelpers.AppServices.Resolve(request);
			}
			catch (Exception ex)
			{
				if (lineSink != null)
					BuildLogExtensions.Error(lineSink, "failed to create an advanced output sink: " + ex.Message);
				Logger.ExceptionLogger.LogException(ex, "failed to create an advanced output sink");
			}
		}
		if (mode.Value == ProjectBuildLogMode.Advanced && this.advancedSink != null)
		{
			if (request.RequestType != AdvancedBuildLogSinkRequestType.Auxiliary && request.RequestType != AdvancedBuildLogSinkRequestType.Configure && sink != null)
			{
				BuildLogExtensions.Error(sink, "Advanced build logging is enabled for this project. Use View->VisualKernel Build Results to see the detailed build log.");
			}
			// From here on, every lineSink?. call does nothing, and WriteBuildMessage reports
			// handled as true.
			lineSink = null;
		}
		// The template file is taken relative to the project file's directory, and only when both
		// paths are given.
		if (!string.IsNullOrEmpty(request.MessageTemplateFile) && !string.IsNullOrEmpty(request.ProjectFile))
			templateFile = Path.Combine(Path.GetDirectoryName(request.ProjectFile), request.MessageTemplateFile);
		regexes = LoadRegexes(templateFile);
		// GCC parsers serve until Apply supplies the project's real toolchain.
		InitializeParsers(ToolchainSubtype.GCC);
	}

	/// <summary>
	/// Rebuilds both lists from scratch. For example, ARMClang adds the Keil parser, falls through
	/// to add the GCC and Ld parsers, then project-registered ones, then the lint matcher and
	/// parser, and finally everything is sorted by priority. List.Sort is not stable, so entries
	/// with equal priority may change order.
	/// </summary>
	void InitializeParsers(ToolchainSubtype subtype)
	{
		parsers.Clear();
		matchers.Clear();
		switch (subtype)
		{
			case ToolchainSubtype.GCC:
				parsers.Add(CreateResolver(new GccMessageParser(regexes)));
				parsers.Add(CreateResolver(new LdMessageParser(regexes)));
				break;
			case ToolchainSubtype.ARMCC:
			case ToolchainSubtype.ARMClang:
				parsers.Add(CreateResolver(new KeilMessageParser(regexes)));
				goto case ToolchainSubtype.GCC;
			case ToolchainSubtype.IAR:
				parsers.Add(CreateResolver(new IarMessageParser(regexes)));
				break;
			case ToolchainSubtype.CXSTM8:
				parsers.Add(CreateResolver(new CxStm8MessageParser(regexes)));
				break;
		}
		// The project is null during construction, so project-supplied parsers and matchers appear
		// only after Apply.
		project?.Accept(new ParserRegistrar(this));

		matchers.Add(new LintScopeFactory(regexes));
		parsers.Add(CreateResolver(new LintMessageParser(regexes)));

		// Comparing second to first gives descending priority.
		parsers.Sort((first, second) => second.Provider.Priority.CompareTo(first.Provider.Priority));
		matchers.Sort((first, second) => second.Priority.CompareTo(first.Priority));
	}

	SourceFileResolver CreateResolver(IOutputProvider provider)
	{
		return new SourceFileResolver(this, provider);
	}

	/// <summary>
	/// Custom templates override the built-in set. If the file is missing, fails to load, or leaves
	/// GCC.DetailedMessage null, the whole built-in set is used instead.
	/// </summary>
	static RegularExpressionCollection.BuildMessageRegexes LoadRegexes(string path)
	{
		RegularExpressionCollection.BuildMessageRegexes result;
		result = default(RegularExpressionCollection.BuildMessageRegexes);
		try
		{
			if (path != null && File.Exists(path))
			{
				Logger.Default.Log("Loading build message templates from " + path + "...");
				result = RegularExpressionCollection.Instance.BuildMessages.OverrideWith(XmlTools.LoadObject<RegularExpressionCollection.BuildMessageRegexes>(path, new Type[0]));
			}
		}
		catch (Exception ex)
		{
			Logger.Default.LogException(ex, "Failed to load custom build message templates");
		}
		if (result.GCC.DetailedMessage == null)
			result = RegularExpressionCollection.Instance.BuildMessages;
		return result;
	}

	/// <summary>
	/// With no scope given, the line goes to the active scope's channels or to the default
	/// channels.
	/// </summary>
	public void WriteLine(string line, OutputLineType type = OutputLineType.Raw)
	{
		WriteMessage(line, type, null, null);
	}

	/// <summary>
	/// Filters run in the order they were added.
	/// </summary>
	public void AddLineFilter(ITransformer filter)
	{
		if (lineFilters == null)
			lineFilters = new List<ITransformer>();
		lineFilters.Add(filter);
	}

	public void RunCommand(string line, CommandLineAction from)
	{
		WriteCommandLine(line, from, null);
	}

	public void WriteCommandLine(string line, CommandLineAction from, BuildScopeBase scope)
	{
		// For example, line "Build" and command "gcc -c a.c" give "Build: gcc -c a.c"; an empty
		// line gives the bare command.
		string text = string.IsNullOrEmpty(line) ? from.CommandLine : line + ": " + from.CommandLine;
		WriteMessage(text, OutputLineType.Raw, scope, from);
	}

	/// <summary>
	/// The pipeline runs filter, pick channel, decode, track directory, update context, continue or
	/// start a parser, then emit. Holding the lock keeps the parser and channel state consistent
	/// when output arrives from several threads.
	/// </summary>
	public void WriteMessage(string line, OutputLineType type, BuildScopeBase scope, CommandLineAction fromAction = null)
	{
		lock (syncRoot)
		{
			if (!regexEngineChecked)
			{
				regexEngineChecked = true;
				// WriteLine re-enters this method. The lock is reentrant and the flag is already
				// set, so there is no recursion.
				if (SerializableRegex.NativeRegexEngine == null)
					WriteLine("Could not initialize fast regex engine. Build log parsing may be slow.", OutputLineType.Warning);
			}
			line = line.TrimEnd(new char[] { '\r', '\n' });

			if (lineFilters != null)
			{
				// A single progress state is shared by all filters. A filter that sets the line to
				// null stops the chain.
				TransformState progress = default(TransformState);
				foreach (ITransformer filter in lineFilters)
				{
					filter.Transform(ref line, ref progress);
					if (line == null)
						break;
				}
				if (progress.HasProgress)
				{
					// Status updates go through the dispatcher. A progress of 0.42 becomes 420 of
					// 1000, and negative progress is ignored.
					HostHelpers.TryPostToDispatcher(() =>
					{
						if (progress.Progress >= 0)
						{
							HostHelpers.AppServices.ProjectRegistry.SetStatusText(progress.ProgressText ?? "Building...", (int)(progress.Progress * 1000), 1000);
							progressShown = true;
						}
					});

					if (progress.SkipLine || line == null)
						return;
				}
				if (line == null)
					return;
			}

			// Each scope caches its channels in its Tag, so the parser state persists between
			// calls for the same scope.
			BuildScopeBase currentScope = scope ?? activeScope;
			OutputChannels channels = currentScope?.Tag as OutputChannels;
			if (channels == null && currentScope != null)
				currentScope.Tag = channels = new OutputChannels(this);
			if (channels == null)
			{
				if (defaultChannels == null)
					defaultChannels = new OutputChannels(this);
				channels = defaultChannels;
			}

			PendingMessage pending = channels.ChannelFor(type);
			line = OutputDecoder.Decode(line);
			// The directory stack is updated before parsing, so path resolution for this line
			// already sees it.
			TrackDirectoryChange(line);

			CommandLineAction detectedAction;
			UpdateActiveContext(line, out detectedAction);

			string output = line;
			BuildCommand command = default(BuildCommand);
			FileAccessFlags result = FileAccessFlags.None;
			int status = 0;
			// An in-progress parser gets the first chance; the Read flag means it consumed the
			// line as part of its message.
			if (pending.activeParser != null)
				result = pending.activeParser.ParseArguments(line, ref pending.matchState, pending.activeMatcher, ref output, out command, out status);

			// The line was not consumed, so the previous message is completed and each provider is
			// asked in priority order to start a new one.
			if ((result & FileAccessFlags.Read) == 0)
			{
				if (pending.activeParser != null)
					pending.Flush(status);
				foreach (SourceFileResolver resolver in parsers)
				{
					IArgumentParser parser = resolver.Provider.Build(line, activeContext);
					if (parser != null)
					{
						pending.activeParser = parser;
						pending.activeMatcher = resolver;
						// Every new message gets its own completion from the advanced sink, or
						// none when there is no advanced sink.
						pending.completion = advancedSink?.CreateSink(currentScope);
						break;
					}
				}
				if (pending.activeParser != null)
				{
					result = pending.activeParser.ParseArguments(line, ref pending.matchState, pending.activeMatcher, ref output, out command, out status);
					// A parser that will not consume its own starting line is dropped and its
					// completion cancelled.
					if ((result & FileAccessFlags.Read) == 0)
					{
						pending.activeParser = null;
						pending.completion?.Cancel();
					}
				}
				else
				{
					result = FileAccessFlags.None;
					command = default(BuildCommand);
				}
			}
			// An explicitly supplied action takes precedence over one detected by a context.
			EmitLine(line, type, result, output, command, fromAction ?? detectedAction, currentScope, pending);
		}
	}

	public void SetSourcePrefix(string prefix)
	{
		sourcePrefix = prefix;
	}

	/// <summary>
	/// A current context whose ParseLine returns Enabled is closed along with its scope. A matcher
	/// is then consulted only when no context is active or its priority is higher. A candidate
	/// context is adopted only if parsing its first line returns Disabled. Since matchers are
	/// sorted in descending order, the ones after an adopted matcher cannot outrank it.
	/// </summary>
	void UpdateActiveContext(string line, out CommandLineAction action)
	{
		action = null;
		if (activeContext?.ParseLine(line, out action) == LoadMode.Enabled)
		{
			activeContext = null;
			activeScope?.Dispose();
			activeScope = null;
			activeContextPriority = 0;
		}

		foreach (ISymbolResolver matcher in matchers)
		{
			if (activeContext == null || matcher.Priority > activeContextPriority)
			{
				BuildContext context = matcher.Resolve(line, ref resolvedDirectory);
				if (context != null)
				{
					LoadMode mode = context.ParseLine(line, out action);
					if (mode != LoadMode.Disabled)
						context = null;
				}

				if (context != null)
				{
					activeScope?.Dispose();
					activeContext = context;
					activeScope = advancedSink?.CreateContext(context.Request);
					activeContextPriority = matcher.Priority;
				}
			}
		}
	}

	/// <summary>
	/// Error, Info and Warning map to Error, Note and Warning messages with the Manual, Auto and
	/// Always update modes. Blank lines and any other type return false and leave the command
	/// unchanged.
	/// </summary>
	bool TryCreateMessage(string line, OutputLineType type, ref BuildCommand command, out ParsedBuildMessage message)
	{
		if (string.IsNullOrEmpty(line?.Trim()))
		{
			message = default(ParsedBuildMessage);
			return false;
		}

		ParsedBuildMessage result = new ParsedBuildMessage { Body = line };
		switch (type)
		{
			case OutputLineType.Error:
				result.MessageType = ParsedBuildMessageType.Error;
				command = new BuildCommand(line, UpdateMode.Manual, default(SourceLocation4));
				break;
			case OutputLineType.Info:
				result.MessageType = ParsedBuildMessageType.Note;
				command = new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4));
				break;
			case OutputLineType.Warning:
				result.MessageType = ParsedBuildMessageType.Warning;
				command = new BuildCommand(line, UpdateMode.Always, default(SourceLocation4));
				break;
			default:
				message = default(ParsedBuildMessage);
				return false;
		}
		message = result;
		return true;
	}

	/// <summary>
	/// There are two paths. A typed line with no active parser becomes a standalone message,
	/// completed at once when the advanced sink provides a completion. Any other line is sent raw,
	/// or with the parser's current message when the Execute flag is set. Read lines join the
	/// pending completion, and the Write flag completes the message.
	/// </summary>
	void EmitLine(string line, OutputLineType type, FileAccessFlags result, string output, BuildCommand command, CommandLineAction fromAction, BuildScopeBase scope, PendingMessage pending)
	{
		// Only the displayed output changes here; line, which the parsers have already seen, keeps
		// the original word.
		if (output.Contains("echo >&2 \"  ERROR: Kernel configuration is invalid.\";"))
			output = output.Replace("ERROR", "ERR0R");

		ParsedBuildMessage message;
		if (pending.activeParser == null && line != "" && TryCreateMessage(line, type, ref command, out message))
		{
			output = BuildMessageParserBase.FormatMessage(message.MessageType, default(SourceLocation4), line);
			lineSink?.OutputBuildMessage(line, output, message);
			if (advancedSink != null)
			{
				IOperationCompletion completion = advancedSink.CreateSink(scope);
				advancedSink.AddLine(command, completion, scope, null);
				if (completion != null)
				{
					completion.Complete(message, 0);
					// Returning here skips the second path, so the line is not added to the
					// advanced sink a second time.
					return;
				}
			}
		}
		else
		{
			if ((result & FileAccessFlags.Execute) != 0 && pending.activeParser != null)
				lineSink?.OutputBuildMessage(line, output, pending.activeParser.Validate(false));
			else
				lineSink?.OutputBuildMessage(line, output, default(ParsedBuildMessage));

			if ((result & FileAccessFlags.Read) != 0)
				advancedSink?.AddLine(command, pending.completion, scope, null);
			else
				advancedSink?.AddLine(new BuildCommand(line, UpdateMode.Auto, default(SourceLocation4)), null, scope, fromAction);

			// The Write flag ends the parser's message, so it is completed now with status 0.
			if ((result & FileAccessFlags.Write) != 0)
				pending.Flush(0);
		}
	}

	/// <summary>
	/// The groups are the make level (1), "Entering" or something else (2), and the directory (3).
	/// For example, level 2 entering "/src/a" pushes it, and the stack count must then be 2.
	/// Leaving at level 2 with a count of 2 pops back to 1. Any mismatch marks the stack broken,
	/// and lines that fail to parse are ignored.
	/// </summary>
	void TrackDirectoryChange(string line)
	{
		RegexMatch match = regexes.RecursiveMakeMessage.Match(line);
		if (match.Success)
		{
			try
			{
				int level = int.Parse(match.Groups[1].ToString());
				// Quote characters around the directory name are removed before it is compared or
				// stored.
				string directory = match.Groups[3].ToString().Trim(new char[] { '\'', '"', '`' });
				bool entering = match.Groups[2].ToString() == "Entering";
				if (entering)
				{
					directoryStack.Add(currentDirectory = directory);
					if (level != directoryStack.Count)
						directoryStackBroken = true;
				}
				else
				{
					if (level != directoryStack.Count)
						directoryStackBroken = true;
					else if (directory != directoryStack[directoryStack.Count - 1])
						directoryStackBroken = true;
					// Pops every entry at or above the leaving level, so a stack that has drifted
					// still shrinks.
					while (directoryStack.Count >= level)
						directoryStack.RemoveAt(directoryStack.Count - 1);
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// When true, ResolveFilePath does not prefix relative paths with a build directory.
	/// </summary>
	public bool HasLocalSourceDir
	{
		get
		{
			return !string.IsNullOrEmpty(project?.DirectoryMapping?.LocalDirForRelativePaths);
		}
	}

	/// <summary>
	/// The checks run in a fixed order: the source prefix (for example "C:/src/" and "/a/b.c" give
	/// "C:/src/a/b.c"), then no project, then the primary mapping with its third argument true,
	/// then the referenced projects' mappings, and finally the primary mapping again with that
	/// argument false.
	/// </summary>
	protected string MapSourcePath(string path)
	{
		if (sourcePrefix != null)
			return sourcePrefix + path.TrimStart(new char[] { '/' });
		if (project == null)
			return path;
		if (project.DirectoryMapping != null)
		{
			string result = project.DirectoryMapping.GDBSourcePathToLocalSourcePath(path, project.CommandTransformer, true, false);
			if (result != null)
				return result;
			foreach (VisualGDBProjectHelpers.SourceDirMapping mapping in (project.BuildInfo?.SourceDirMappingsFromReferencedProjects).EnsureNotNull())
			{
				result = mapping.GDBSourcePathToLocalSourcePath(path, project.CommandTransformer, false, false);
				if (result != null)
					return result;
			}
			return project.DirectoryMapping.GDBSourcePathToLocalSourcePath(path, project.CommandTransformer, false, false);
		}
		return path;
	}

	public EventWaitHandle GetCompletionHandle()
	{
		return completionHandle;
	}

	/// <summary>
	/// handled is true only when there is no line sink. Typed messages are completed at once in the
	/// advanced sink, and any other text is added there as a plain line.
	/// </summary>
	public void WriteBuildMessage(string text, OutputLineType type, BuildScopeBase scope, out bool handled)
	{
		handled = lineSink == null;
		if (advancedSink != null)
		{
			BuildCommand command = new BuildCommand(text, UpdateMode.Auto, default(SourceLocation4));
			ParsedBuildMessage message;
			if (TryCreateMessage(text, type, ref command, out message))
			{
				IOperationCompletion completion = advancedSink.CreateSink(scope ?? activeScope);
				advancedSink.AddLine(command, completion, scope ?? activeScope, null);
				if (completion != null)
				{
					completion.Complete(message, 0);
					return;
				}
			}
			else
				advancedSink.AddLine(command, null, scope ?? activeScope, null);
		}
	}

	/// <summary>
	/// Raw and RawStderr text is returned unchanged. Error and Warning get a labelled prefix, and
	/// every other type gets the plain prefix.
	/// </summary>
	public static string FormatLine(string text, OutputLineType type)
	{
		switch (type)
		{
			case OutputLineType.Error:
				return "VisualKernel: Error: " + text;
			case OutputLineType.Warning:
				return "VisualKernel: Warning: " + text;
			case OutputLineType.Raw:
			case OutputLineType.RawStderr:
				return text;
			default:
				return "VisualKernel: " + text;
		}
	}

	/// <summary>
	/// Only the default channels are disposed here, which completes their pending messages;
	/// channels cached in scope Tags are not touched.
	/// </summary>
	public void Dispose()
	{
		defaultChannels?.Dispose();
		activeScope?.Dispose();
		if (progressShown)
			HostHelpers.TryPostToDispatcher(() => HostHelpers.AppServices.ProjectRegistry.SetStatusText(null, -1, 0));
	}

	/// <summary>
	/// Pending default-channel messages are completed first, so that errorCount is up to date. A
	/// failed build with no counted errors then gets a generic error message.
	/// </summary>
	public void SetBuildMode(VirtualProjectBuildType buildType, bool succeeded)
	{
		defaultChannels?.FlushAll();
		if (errorCount == 0 && !succeeded)
		{
			string text = "Build has failed. See the Output window for more details.";
			string formatted = BuildMessageParserBase.FormatMessage(ParsedBuildMessageType.Error, default(SourceLocation4), text);
			lineSink?.OutputBuildMessage(text, formatted, new ParsedBuildMessage { MessageType = ParsedBuildMessageType.Error, Body = text });
		}
		advancedSink?.SetBuildType(buildType, succeeded);
	}

	/// <summary>
	/// Missing toolchain information falls back to the enum's default value through
	/// GetValueOrDefault.
	/// </summary>
	public void Apply(ProjectContext4 context)
	{
		project = context;
		ToolchainSubtype? subtype = context.Toolchain2?.BSPToolchain?.Toolchain?.Subtype;
		InitializeParsers(subtype.GetValueOrDefault());
	}

	/// <summary>
	/// Returns null when there is no advanced sink; otherwise the process file name, arguments and
	/// working directory are copied into the request.
	/// </summary>
	public BuildScopeBase BeginCommand(string name, string workingDirectory, ParsedBuildToolType type, ProcessStartInfo startInfo)
	{
		BuildRequest request = new BuildRequest
		{
			Name = name,
			WorkingDirectory = workingDirectory,
			ToolType = type,
			Command = new CommandLineAction { Command = startInfo.FileName, Arguments = startInfo.Arguments, WorkingDirectory = startInfo.WorkingDirectory }
		};
		return advancedSink?.CreateContext(request);
	}

	class SourceFileResolver : PathResolver
	{
		public IOutputProvider Provider;
		BuildLogSink owner;

		public SourceFileResolver(BuildLogSink owner, IOutputProvider provider)
		{
			this.owner = owner;
			Provider = provider;
		}

		/// <summary>
		/// A path counts as relative when it has at least two characters, does not start with '/',
		/// has no drive colon and contains no "://". Its base is the resolved directory, else the
		/// top of the make stack unless it is broken; the project may then override the base. A
		/// drive-letter base prefers an existing Windows-style file.
		/// </summary>
		public string ResolveFilePath(string path)
		{
			if (path.Length >= 2 && path[0] != '/' && path[1] != ':' && !path.Contains("://") && !owner.HasLocalSourceDir)
			{
				string directory = owner.resolvedDirectory.Text;
				if (directory == null && owner.directoryStack != null && owner.directoryStack.Count != 0 && !owner.directoryStackBroken)
					directory = owner.directoryStack[owner.directoryStack.Count - 1];

				if (owner.project != null)
				{
					BuildDirectoryOption request = new BuildDirectoryOption(BuildTargetKind.c, Provider) { DefaultDirectory = directory, Label = owner.currentDirectory, Directory = path };
					// The project's answer replaces the directory even when it is null, which
					// leaves the path unprefixed.
					directory = owner.project.ResolveRequest(request);
				}

				if (directory != null)
				{
					path = directory + "/" + path;
					if (directory.Length >= 2 && directory[1] == ':')
					{
						string windowsPath = path.Replace('/', '\\');
						try
						{
							if (File.Exists(windowsPath))
								return windowsPath;
						}
						catch
						{
						}
					}
				}
			}
			// Backslashes become '/', and the path is normalized before being mapped to a local
			// path.
			return owner.MapSourcePath(PathHelper.NormalizeUnixPath(path.Replace('\\', '/')));
		}
	}

	/// <summary>
	/// Handed to the project during InitializeParsers, so its providers and matchers join the lists
	/// before they are sorted.
	/// </summary>
	class ParserRegistrar : IBuildMessageSource
	{
		BuildLogSink owner;

		public ParserRegistrar(BuildLogSink owner)
		{
			this.owner = owner;
		}

		public RegularExpressionCollection.BuildMessageRegexes Regexes
		{
			get
			{
				return owner.regexes;
			}
		}

		public void Handle(IOutputProvider provider)
		{
			owner.parsers.Add(owner.CreateResolver(provider));
		}

		public void Register(ISymbolResolver matcher)
		{
			owner.matchers.Add(matcher);
		}
	}

	/// <summary>
	/// Holds one channel's in-progress multi-line message: the parser building it, its matcher, its
	/// completion and the parser's match state.
	/// </summary>
	class PendingMessage : IDisposable
	{
		public IArgumentParser activeParser;
		public IOperationCompletion completion;
		public SourceFileResolver activeMatcher;
		BuildLogSink owner;
		/// <summary>
		/// Passed by ref on every ParseArguments call, so the parser keeps its state from line to
		/// line.
		/// </summary>
		public ParseContext matchState;

		public PendingMessage(BuildLogSink owner)
		{
			this.owner = owner;
		}

		public void Dispose()
		{
			Flush(0);
		}

		/// <summary>
		/// Validate(true) asks for the final message; an empty body cancels the completion instead
		/// of completing it. The parser and completion are always cleared, even when there is no
		/// completion to finish.
		/// </summary>
		public void Flush(int status = 0)
		{
			if (activeParser != null && completion != null)
			{
				ParsedBuildMessage message = activeParser.Validate(true);
				if (string.IsNullOrEmpty(message.Body))
					completion.Cancel();
				else
				{
					completion.Complete(message, status);
					if (message.MessageType == ParsedBuildMessageType.Error)
						owner.errorCount++;
				}
			}
			completion = null;
			activeParser = null;
		}
	}

	/// <summary>
	/// Separate stdout and stderr channels keep interleaved streams from merging into one message.
	/// </summary>
	class OutputChannels : IDisposable
	{
		readonly PendingMessage output;
		readonly PendingMessage errors;

		public OutputChannels(BuildLogSink owner)
		{
			output = new PendingMessage(owner);
			errors = new PendingMessage(owner);
		}

		public void Dispose()
		{
			output?.Dispose();
			errors?.Dispose();
		}

		public PendingMessage ChannelFor(OutputLineType type)
		{
			// Error lines share the stderr channel, and every other type uses the output channel.
			if (type == OutputLineType.RawStderr || type == OutputLineType.Error)
				return errors;
			return output;
		}

		public void FlushAll()
		{
			output?.Flush(0);
			errors?.Flush(0);
		}
	}
}
