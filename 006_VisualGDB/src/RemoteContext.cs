using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using BSPEngine;
using MeldeTia.Tools;
using VelmeNex.WPF.FilesAndLists;
using ZalmeZa.Commands;

/// <summary>
/// What a debug method's controller gets while it starts its GDB stub for an embedded debug
/// session (or for a connection test): the device and its variables, the project's paths and
/// variables, a way to launch the stub and other command-line tools (here or on the project's
/// debug host), TCP ports, the built firmware and whether it is already on the device, and the
/// GUI and log to report to. Dispose ends every tool it launched that is still running.
/// </summary>
internal partial class RemoteContext : DebugStartServiceBase, IDebugStartService2, IDisposable
{
	/// <summary>
	/// The firmware last programmed into each device during this run of the IDE, as the hash of
	/// the built file, by device and file.
	/// </summary>
	static readonly Dictionary<string, string> s_ProgrammedFirmware = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

	readonly ConfiguredDebugMethod _Method;
	readonly GdbDebugSession _Session;
	readonly ProjectContext4 _Project;
	readonly List<ExternalTool> _LaunchedTools = new List<ExternalTool>();
	readonly List<IDisposable> _PortAllocators = new List<IDisposable>();
	IAdvancedProjectDebugService _AdvancedDebugService;
	bool _AdvancedDebugServiceQueried;

	public RemoteContext(Dictionary<string, string> systemDictionary, LoadedBSP.ConfiguredMCU mcu, ConfiguredDebugMethod method, GdbDebugSession session, ProjectContext4 project)
	{
		SystemDictionary = systemDictionary ?? new Dictionary<string, string>();
		MCU = mcu;
		_Method = method;
		_Session = session;
		_Project = project;

		// The project's alternate (debug) host, when it has one, is where the tools run.
		if (project != null && RemoteHostSettings.IsValid(project.AlternateRemoteHost))
			RemoteContext = new RemoteHostingContext(project.AlternateRemoteHost, () => project.GetRemoteHost(project.AlternateRemoteHost, true) ?? throw new Exception("Cannot connect to " + project.AlternateRemoteHost.UserFriendlyHostName), null, false);
	}

	public Dictionary<string, string> SystemDictionary { get; }

	public EmbeddedDebugMode Mode => _Session?.DebugMode ?? EmbeddedDebugMode.ConnectionTest;

	public LoadedBSP.ConfiguredMCU MCU { get; }

	public ICommandLineHelper CommandLineHelper { get; } = new CommandLineSplitter();

	/// <summary>The built firmware (the project's executable); null without a project.</summary>
	public string TargetPath => _Project?.ExecutablePath;

	public string ProjectDirectory => _Project?.ProjectDirectory;

	public IBasicGUIService GUIService { get; } = new DialogService();

	public IBasicLoggingService LoggingService { get; } = new LogService();

	public IELFFileInfo TargetFileInfo
	{
		get
		{
			string path = TargetPath;
			if (string.IsNullOrEmpty(path) || !File.Exists(path))
				return null;
			return new ElfFileInfo(path);
		}
	}

	/// <summary>
	/// The project's own debug service for the session (semihosting, live memory, external
	/// programming...); null when the project has none.
	/// </summary>
	public IAdvancedProjectDebugService AdvancedDebugService
	{
		get
		{
			if (!_AdvancedDebugServiceQueried)
			{
				_AdvancedDebugServiceQueried = true;
				if (_Session != null)
					_AdvancedDebugService = _Project?.GetBackendAs<IAdvancedDebugHost>()?.GetDebugService(_Session);
			}
			return _AdvancedDebugService;
		}
	}

	/// <summary>
	/// Expands the project's $(...) variables in the expression; with alsoExpandBSPVariables
	/// also the $$NAME$$ variables of the device and the debug method; with
	/// convertRelativePathsToAbsolute a relative result is taken from the project directory.
	/// </summary>
	public string ExpandProjectVariables(string expression, bool alsoExpandBSPVariables, bool convertRelativePathsToAbsolute)
	{
		if (expression == null)
			return null;

		string result = _Project?.CommandTransformer != null ? _Project.CommandTransformer.Transform(expression) : expression;

		if (alsoExpandBSPVariables)
		{
			var variables = new Dictionary<string, string>(SystemDictionary);
			foreach (var pair in _Method?.Parameters.EnsureNotNull() ?? Enumerable.Empty<KeyValuePair<string, string>>())
				variables[pair.Key] = pair.Value;
			foreach (var pair in variables)
				result = result.Replace("$$" + pair.Key + "$$", pair.Value ?? "");
		}

		if (convertRelativePathsToAbsolute && !string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(ProjectDirectory) && !Path.IsPathRooted(result) && result.IndexOfAny(Path.GetInvalidPathChars()) < 0)
			result = Path.GetFullPath(Path.Combine(ProjectDirectory, result));

		return result;
	}

	string FirmwareKey => (MCU?.MCU?.ToString() ?? "") + "|" + TargetPath;

	string ComputeFirmwareHash()
	{
		string path = TargetPath;
		if (string.IsNullOrEmpty(path) || !File.Exists(path))
			return null;
		using (var sha = SHA256.Create())
		using (var stream = File.OpenRead(path))
			return Convert.ToBase64String(sha.ComputeHash(stream));
	}

	/// <summary>
	/// True when the device was programmed in this IDE run with a firmware file of exactly the
	/// present contents.
	/// </summary>
	public bool IsCurrentFirmwareAlreadyProgrammed()
	{
		string hash = ComputeFirmwareHash();
		if (hash == null)
			return false;
		lock (s_ProgrammedFirmware)
			return s_ProgrammedFirmware.TryGetValue(FirmwareKey, out var programmed) && programmed == hash;
	}

	public void OnFirmwareProgrammedSuccessfully()
	{
		string hash = ComputeFirmwareHash();
		lock (s_ProgrammedFirmware)
		{
			if (hash == null)
				s_ProgrammedFirmware.Remove(FirmwareKey);
			else
				s_ProgrammedFirmware[FirmwareKey] = hash;
		}
	}

	/// <summary>
	/// The launch info for a stub command line as the debug method's definition gives it.
	/// </summary>
	public static CommandLineToolLaunchInfo ConvertToLaunchInfo(CommandLineAction action)
	{
		if (action == null)
			throw new ArgumentNullException(nameof(action));
		return new CommandLineToolLaunchInfo
		{
			Command = action.Command,
			Arguments = action.Arguments,
			WorkingDirectory = action.WorkingDirectory,
			Environment = action.Environment?.ToString(),
			ShowInGDBStubWindow = true,
		};
	}

	/// <summary>
	/// Starts a tool on this computer, or on the host the launch info names. Its output comes
	/// line by line through LineReceived.
	/// </summary>
	public IExternalToolInstance LaunchCommandLineTool(CommandLineToolLaunchInfo info)
	{
		if (info.RemoteHost is RemoteHostingContext host)
			return Track(ExternalTool.StartRemote(info, host.Controller));
		return Track(ExternalTool.StartLocal(info));
	}

	/// <summary>Starts a tool on the given remote host.</summary>
	public IExternalToolInstance LaunchCommandLineToolOnRemoteHost(CommandLineToolLaunchInfo info, RemoteHostSettings host)
	{
		if (!RemoteHostSettings.IsValid(host))
			return LaunchCommandLineTool(info);

		var controller = _Project?.GetRemoteHost(host, true) ?? throw new Exception("Cannot connect to " + host.UserFriendlyHostName + " without a project");
		return Track(ExternalTool.StartRemote(info, controller));
	}

	ExternalTool Track(ExternalTool tool)
	{
		lock (_LaunchedTools)
			_LaunchedTools.Add(tool);
		return tool;
	}

	/// <summary>
	/// Reserves free TCP ports; a port chosen for a variable name is also stored in the system
	/// dictionary under that name. The ports stay reserved until the allocator is disposed.
	/// </summary>
	public ITCPPortAllocator BeginAllocatingTCPPorts()
	{
		var allocator = new TcpPortAllocator(SystemDictionary);
		lock (_PortAllocators)
			_PortAllocators.Add(allocator);
		return allocator;
	}

	/// <summary>
	/// The 8.3 form of a local path that has spaces in it (for tools that cannot take such
	/// paths); the path itself when it has none or no short form exists.
	/// </summary>
	public string GetPathWithoutSpaces(string path)
	{
		if (string.IsNullOrEmpty(path) || !path.Contains(" ") || Environment.OSVersion.Platform != PlatformID.Win32NT)
			return path;
		try
		{
			var buffer = new StringBuilder(1024);
			uint length = GetShortPathName(path, buffer, buffer.Capacity);
			return length == 0 || length > buffer.Capacity ? path : buffer.ToString();
		}
		catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
		{
			return path;
		}
	}

	[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
	static extern uint GetShortPathName(string longPath, StringBuilder shortPath, int bufferLength);

	public void Dispose()
	{
		ExternalTool[] tools;
		lock (_LaunchedTools)
		{
			tools = _LaunchedTools.ToArray();
			_LaunchedTools.Clear();
		}
		foreach (var tool in tools)
		{
			try
			{
				if (tool.IsRunning)
					tool.TerminateProgram();
				tool.Dispose();
			}
			catch (Exception ex)
			{
				Logger.Log3.ReportExceptionWithoutDialog(ex, "failed to stop a debug tool");
			}
		}

		lock (_PortAllocators)
		{
			foreach (var allocator in _PortAllocators)
				allocator.Dispose();
			_PortAllocators.Clear();
		}
	}

	/// <summary>
	/// A tool started for the debug method, on this computer (a process) or on a remote host
	/// (a captured session of the host's controller).
	/// </summary>
	class ExternalTool : IExternalToolInstance, IPipeEventListener, IDisposable
	{
		readonly StringBuilder _AllText = new StringBuilder();
		readonly bool _SuppressCtrlC;
		Process _Process;
		ISession _Session;
		string _PartialLine = "";
		bool _Running = true;
		int _ExitCode;

		ExternalTool(CommandLineToolLaunchInfo info)
		{
			_SuppressCtrlC = info.SuppressCtrlCSending;
		}

		public static ExternalTool StartLocal(CommandLineToolLaunchInfo info)
		{
			var tool = new ExternalTool(info);
			var start = new ProcessStartInfo(info.Command, info.Arguments ?? "")
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true,
				WorkingDirectory = string.IsNullOrEmpty(info.WorkingDirectory) ? Environment.CurrentDirectory : info.WorkingDirectory,
			};
			foreach (var pair in (ModifiedEnvirionment.FromSingleString(info.Environment)?.ToKeyValueList()).EnsureNotNull())
				start.EnvironmentVariables[pair.Key] = pair.Value;

			var process = new Process { StartInfo = start, EnableRaisingEvents = true };
			process.OutputDataReceived += (s, e) => { if (e.Data != null) tool.OnLine(e.Data); };
			process.ErrorDataReceived += (s, e) => { if (e.Data != null) tool.OnLine(e.Data); };
			process.Exited += (s, e) => tool.OnExited(SafeExitCode(process));
			tool._Process = process;
			if (!process.Start())
				throw new Exception("Failed to start " + info.Command);
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return tool;
		}

		public static ExternalTool StartRemote(CommandLineToolLaunchInfo info, TargetController controller)
		{
			var tool = new ExternalTool(info);
			var session = controller.StartCapturedProcess(tool, info.Command, info.Arguments ?? "", info.WorkingDirectory, ModifiedEnvirionment.FromSingleString(info.Environment));
			tool._Session = tool._Session ?? session ?? throw new Exception("Failed to start " + info.Command + " on " + controller);
			return tool;
		}

		static int SafeExitCode(Process process)
		{
			try
			{
				return process.ExitCode;
			}
			catch (InvalidOperationException)
			{
				return -1;
			}
		}

		void OnLine(string line)
		{
			lock (_AllText)
				_AllText.AppendLine(line);
			LineReceived?.Invoke(this, new LineReceivedEventArgs(line));
		}

		void OnExited(int exitCode)
		{
			_ExitCode = exitCode;
			_Running = false;
		}

		public event EventHandler<LineReceivedEventArgs> LineReceived;

		public bool IsRunning => _Running;

		public string AllText
		{
			get
			{
				lock (_AllText)
					return _AllText.ToString();
			}
		}

		public int ExitCode => _ExitCode;

		public int? PID
		{
			get
			{
				try
				{
					return _Process?.Id;
				}
				catch (InvalidOperationException)
				{
					return null;
				}
			}
		}

		public void SendText(string text)
		{
			if (_Process != null)
			{
				_Process.StandardInput.Write(text);
				_Process.StandardInput.Flush();
			}
			else
				_Session?.Configure(text);
		}

		/// <summary>
		/// Sends Ctrl+C to the tool. Returns false when the launch asked for it not to be sent, or
		/// when the tool cannot take it.
		/// </summary>
		public bool SendBreak()
		{
			if (_SuppressCtrlC || !_Running)
				return false;
			try
			{
				SendText("\x03");
				return true;
			}
			catch (Exception ex) when (ex is IOException || ex is InvalidOperationException)
			{
				return false;
			}
		}

		public void TerminateProgram()
		{
			if (_Process != null)
			{
				try
				{
					if (!_Process.HasExited)
						_Process.Kill();
				}
				catch (InvalidOperationException)
				{
				}
			}
			else
			{
				_Session?.Dispose();
				_Running = false;
			}
		}

		public void PipeCreated(ISession session)
		{
			_Session = session;
		}

		public void TextReceived(string text, ReceiveSource source)
		{
			// Text comes in chunks; whole lines are passed on, the rest waits for more.
			string buffer = _PartialLine + text;
			int start = 0, end;
			while ((end = buffer.IndexOf('\n', start)) >= 0)
			{
				OnLine(buffer.Substring(start, end - start).TrimEnd('\r'));
				start = end + 1;
			}
			_PartialLine = buffer.Substring(start);
		}

		public void PipeClosed(int? exitCode)
		{
			if (_PartialLine.Length > 0)
			{
				OnLine(_PartialLine);
				_PartialLine = "";
			}
			OnExited(exitCode ?? -1);
		}

		public void Dispose()
		{
			_Process?.Dispose();
			_Session?.Dispose();
		}
	}

	/// <summary>Command lines the way debug methods see them: arguments split at spaces outside quotes.</summary>
	class CommandLineSplitter : ICommandLineHelper
	{
		public string[] SplitCommandLine(string commandLine, bool stripQuotes)
		{
			var parts = SizeFormatter.SplitCommandLine(commandLine);
			return stripQuotes ? parts.Select(SizeFormatter.Unquote).ToArray() : parts;
		}

		static int FindOption(string[] parts, CommandLineOption option, out string inlineValue)
		{
			inlineValue = null;
			for (int i = 0; i < parts.Length; i++)
			{
				string part = SizeFormatter.Unquote(parts[i]);
				if (part == option.Name)
					return i;
				// "-opt=value" and "-optvalue" forms, for options that take an argument.
				if (option.Type == CommandLineOptionType.ArgumentFollows && part.StartsWith(option.Name) && part.Length > option.Name.Length)
				{
					inlineValue = part.Substring(option.Name.Length).TrimStart('=');
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// The option's argument (or the option itself, for an option without one); null when the
		/// command line does not have it.
		/// </summary>
		public string ExtractOption(string commandLine, CommandLineOption option)
		{
			var parts = SizeFormatter.SplitCommandLine(commandLine);
			int index = FindOption(parts, option, out string inlineValue);
			if (index < 0)
				return null;
			if (option.Type == CommandLineOptionType.NoArgument)
				return option.Name;
			if (inlineValue != null)
				return inlineValue;
			return index + 1 < parts.Length ? SizeFormatter.Unquote(parts[index + 1]) : null;
		}

		/// <summary>
		/// Sets the option's argument (adding the option when missing); a null value removes the
		/// option with its argument.
		/// </summary>
		public string ReplaceOption(string commandLine, CommandLineOption option, string newValue)
		{
			var parts = SizeFormatter.SplitCommandLine(commandLine).ToList();
			int index = FindOption(parts.ToArray(), option, out string inlineValue);
			bool hasSeparateArgument = index >= 0 && option.Type == CommandLineOptionType.ArgumentFollows && inlineValue == null && index + 1 < parts.Count;
			string quoted = newValue != null && newValue.Contains(" ") ? "\"" + newValue + "\"" : newValue;

			if (index >= 0)
			{
				parts.RemoveRange(index, hasSeparateArgument ? 2 : 1);
				if (newValue != null)
				{
					if (option.Type == CommandLineOptionType.NoArgument)
						parts.Insert(index, option.Name);
					else
						parts.InsertRange(index, new[] { option.Name, quoted });
				}
			}
			else if (newValue != null)
			{
				parts.Add(option.Name);
				if (option.Type == CommandLineOptionType.ArgumentFollows)
					parts.Add(quoted);
			}
			return string.Join(" ", parts);
		}
	}

	internal class DialogService : IBasicGUIService
	{
		public bool Prompt(string text, MessageBoxIcon icon = MessageBoxIcon.Question)
		{
			switch (icon)
			{
				case MessageBoxIcon.Warning:
					return HostHelpers.InvokeWithResult(() => MessageDialogs.AskWarning("{0}", text));
				case MessageBoxIcon.Error:
					return HostHelpers.InvokeWithResult(() => MessageDialogs.AskError("{0}", text));
				default:
					return HostHelpers.InvokeWithResult(() => MessageDialogs.AskYesNo("{0}", text));
			}
		}

		public void Report(string text, MessageBoxIcon icon = MessageBoxIcon.Asterisk)
		{
			switch (icon)
			{
				case MessageBoxIcon.Warning:
					HostHelpers.InvokeWithResult(() => { MessageDialogs.ShowWarning("{0}", text); return true; });
					break;
				case MessageBoxIcon.Error:
					HostHelpers.InvokeWithResult(() => { MessageDialogs.ShowError("{0}", text); return true; });
					break;
				default:
					HostHelpers.InvokeWithResult(() => { MessageDialogs.ShowInfo("{0}", text); return true; });
					break;
			}
		}

		public DialogResult AbortRetryIgnore(string text) => HostHelpers.InvokeWithResult(() => MessageDialogs.AskAbortRetryIgnore("{0}", text));

		public void LogToDiagnosticsConsole(string line) => Logger.Diagnostics.WriteLine(line);
	}

	internal class LogService : IBasicLoggingService
	{
		public void LogLine(string line) => Logger.Log3.WriteLine(line);

		public void LogException(Exception ex, string message) => Logger.Log3.ReportExceptionWithoutDialog(ex, message);
	}

	/// <summary>The built firmware: its size and the sections that are programmed into memory.</summary>
	class ElfFileInfo : IELFFileInfo
	{
		// SHT_NOBITS: a section (.bss) that takes memory but has no contents in the file.
		const uint NoBitsSectionType = 8;

		public ElfFileInfo(string path)
		{
			Path = path;
		}

		public string Path { get; }

		public long TotalSize => new FileInfo(Path).Length;

		/// <summary>
		/// The sections with contents that end up in the device's memory, at their load addresses.
		/// </summary>
		public ELFSectionInfo[] GetLoadableSections()
		{
			using (var file = new ObjectFile(Path, ObjectFile.LoadOptions.Streamed, null))
			{
				return file.Sections
					.Where(s => s.HasFileLocation && s.Type != NoBitsSectionType)
					.Select(s => new ELFSectionInfo { Name = s.Name, Address = s.LoadAddress ?? s.Address, Size = s.Size })
					.ToArray();
			}
		}
	}
}
