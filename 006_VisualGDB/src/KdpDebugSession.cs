using System;
using VisualGDB.Backend;
using VisualGDBProjectHelpers;

/// <summary>
/// The gdb session of a kernel extension on a Mac: gdb loads the kernel's symbols, connects to
/// the target's kernel over the kernel debugging protocol (or to a gdb server target), has the
/// extension loaded on the target and adds the extension's symbols. The loading is shown in a
/// console of its own, announced through TerminalCreated.
/// </summary>
internal class KdpDebugSession : DebuggerSession
{
	readonly KDPSettings _KDP;
	readonly string _TargetAddress;
	readonly KextDebugSession _Owner;
	readonly OutputLineHandler2 _Output;
	readonly string _LocalKEXT;
	ConsoleSession _KextConsole;

	/// <summary>
	/// Raised with the console that shows the loading and unloading of the extension.
	/// </summary>
	public event Action<ITerminalSession> TerminalCreated;

	/// <param name="targetAddress">The numeric address of the target Mac.</param>
	/// <param name="localKEXT">The extension bundle built on this side, for its symbols.</param>
	public KdpDebugSession(KDPSettings kdp, string targetAddress, KextDebugSession owner, GDBSettings settings, OutputLineHandler2 output, string localKEXT)
		: base(settings ?? new GDBSettings(), RegularExpressionCollection.BuildGDBSessionProfile())
	{
		_KDP = kdp ?? new KDPSettings();
		_TargetAddress = targetAddress;
		_Owner = owner;
		_Output = output;
		_LocalKEXT = localKEXT;
	}

	/// <summary>
	/// Connects to the target kernel, loads the extension with its symbols and lets the kernel
	/// go on. The error text of the first step that fails is returned in error.
	/// </summary>
	public override bool Run(out string error)
	{
		error = null;
		Report("Loading kernel symbols from " + _KDP.KernelPath);
		var response = ExecuteCommand("-file-exec-and-symbols \"{0}\"", _KDP.KernelPath);
		if (response == null || !response.Succeeded)
		{
			error = "Cannot load the kernel symbols from " + _KDP.KernelPath;
			return false;
		}

		// A gdb server target is reached like any remote target; otherwise gdb talks KDP to the
		// target itself.
		if (!string.IsNullOrEmpty(_KDP.GDBServerTarget))
			response = ExecuteCommand("-target-select remote {0}", _KDP.GDBServerTarget);
		else
		{
			ExecuteCliCommand("target remote-kdp");
			response = ExecuteCliCommand("kdp-reattach {0}", _TargetAddress);
		}
		if (response == null || !response.Succeeded)
		{
			error = "Cannot connect to the kernel of " + (_KDP.GDBServerTarget ?? _TargetAddress);
			return false;
		}

		if (_KDP.LoadAppleSymbolsOnStart && !string.IsNullOrEmpty(_KDP.KernelDebugVolumeLocation))
		{
			// The kernel debug kit's macros know where the symbols of Apple's extensions are.
			ExecuteCliCommand("source \"{0}/kgmacros\"", _KDP.KernelDebugVolumeLocation);
			ExecuteCliCommand("add-all-kexts");
		}

		if (_KDP.StopOnKernelPanic)
			ExecuteCommand("-break-insert -f panic");

		LoadDriver();
		return ResumeContinue(out error);
	}

	/// <summary>
	/// Unloads the extension on the target and loads it again (after a rebuild, say), then adds
	/// its symbols again.
	/// </summary>
	public void ReloadDriver()
	{
		var console = GetKextConsole();
		_Owner.UnloadKext(console.WriteLine);
		LoadDriver();
	}

	/// <summary>The machine gdb runs on, where the source files its symbols name are.</summary>
	internal TargetController SourceHost => _Owner?.Target;

	/// <summary>The source files gdb's symbols name, queried again from gdb.</summary>
	internal string[] QuerySourceFiles()
	{
		RefreshSourceFiles();
		return System.Linq.Enumerable.ToArray(SourceFiles);
	}

	void LoadDriver()
	{
		var console = GetKextConsole();
		_Owner.LoadKext(console.WriteLine);
		if (!string.IsNullOrEmpty(_LocalKEXT))
			ExecuteCliCommand("add-kext \"{0}\"", _LocalKEXT);
	}

	ConsoleSession GetKextConsole()
	{
		if (_KextConsole == null)
		{
			_KextConsole = new ConsoleSession("Kernel extension");
			TerminalCreated?.Invoke(_KextConsole);
		}
		return _KextConsole;
	}

	void Report(string text)
	{
		_Output?.Invoke(text, OutputLineType.Info);
		LogInfo(text);
	}
}
