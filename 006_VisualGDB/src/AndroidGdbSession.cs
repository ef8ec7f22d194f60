/*
 * Runs a GDB session against an Android process and adds several workarounds on top of the base
 * DebuggerSession. ConnectToRemoteTarget attaches either through the remote-android platform or
 * through -target-select. It may also start a Java debug launcher and check a linker breakpoint
 * that ActivateLinkerWorkaround places using the process memory map. Stop events drive the rest:
 * BeforeStop handlers re-arm the once-per-stop breakpoint repair in TryParseLine and may start the
 * dynamic-library workaround, and AfterStop hits on the linker address reload libraries on a
 * worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Common_GUI.WPF;
using VisualGDBExpressions;
using GDBController;

class AndroidGdbSession : DebuggerSession
{
	private DeviceActions.LaunchSettings launchSettings;
	/// <summary>
	/// Created only for asynchronous sessions whose adb process ID is above zero. It supplies the
	/// names used by OnBreakpointUpdated and stays null otherwise.
	/// </summary>
	private ThreadNamePoller adbReader;
	private readonly bool gdbServerIsTrusted;
	private bool performDynamicLibMonitorWorkaround = false;
	private bool isWaitingForLaunchpad = false;
	private bool workaroundPerformed = false;
	private AndroidDebugLauncher javaLauncher;
	private uint linkerBreakpointAddress;
	private DebuggerSession.BreakpointManager.Breakpoint2 linkerBreakpoint;
	private readonly AndroidDebugSubsystemSettings.LinkerWorkaroundMode linkerWorkaroundMode;
	private readonly System.Threading.EventWaitHandle sharedWaitHandle;

	public override bool IsLocal => true;

	public AndroidGdbSession(VisualGDBProjectHelpers.GDBSettings settings, DeviceActions.LaunchSettings launchSettings, bool useAsynchronousExecution, bool gdbServerIsTrusted, AndroidDebugSubsystemSettings.LinkerWorkaroundMode lwm, EventWaitHandle sharedWaitHandle)
		: base(settings, RegularExpressionCollection.BuildGDBSessionProfile())
	{
		this.launchSettings = launchSettings;
		this.sharedWaitHandle = sharedWaitHandle;
		this.gdbServerIsTrusted = gdbServerIsTrusted;
		this.linkerWorkaroundMode = lwm;
		if(useAsynchronousExecution && launchSettings != null && launchSettings.AdbProcessID > 0)
			adbReader = new ThreadNamePoller(launchSettings.AdbProcessID);

		if (!gdbServerIsTrusted)
			this.Settings.StepIntoNewInstanceEntry = null;

		// Both handlers run on every stop. The first re-arms TryParseLine. The second may start
		// the dynamic-library workaround when CheckResumeInterceptors last enabled it.
		BeforeStop += GDBSession_OnBeforeStop;
		BeforeStop += GDBSession_OnAsyncNotification;
	}

	public AdbCommand.DeviceInfo TargetDevice { get { return launchSettings.Device; } }

	private void GDBSession_OnAsyncNotification(GdbSession sender, StopEvent e)
	{
		if (performDynamicLibMonitorWorkaround)
		{
			// A function of "??" means GDB has no symbol for the stop address. The frame scope is
			// opened here on the event thread and handed to a new thread, which disposes it.
			if (e.Origin?.Results?.GetValueText("frame.func") == "??")
			{
				var scope = e.Frame.Begin(false);
				new Thread(() => PerformDynamicLibraryWorkaround(e.Thread, scope)).Start();
			}
		}
	}

	private void PerformDynamicLibraryWorkaround(ThreadId thread, CommandScope v)
	{
		// Any failure or exception just abandons the attempt. The using block disposes the scope
		// on every exit path, and Release is reached only after the breakpoint exists.
		try
		{
			using (v)
			{
				ulong a;
				if (!GDBWorkaroundDatabase.ParseAddr(this.EvaluateExpressionInThread("$pc", thread, 0, true), out a))
					return;

				// Takes five entries starting at the current pc and picks the first whose Module
				// is "bx". The breakpoint placed at that address is switched to Finish mode.
				var instr = GetSourceLines(a, 5);
				if (instr == null)
					return;

				var bx = CollectionUtilities.FirstWhereOrDefault<DebuggerSession.DisassembledInstruction>(instr, i => i.Module == "bx", null);
				if(bx == null)
					return;

				var bf = base.Options.CreateBreakpointAtAddress(bx.Address, false, false);
				if (bf == null)
					return;

				bf.Mode = DebuggerSession.BreakpointManager.StepMode.Finish;
				v.Release();
			}
		}
		catch
		{ }
	}

	protected override void CheckResumeInterceptors(ref bool resume, bool enableWorkaround)
	{
		performDynamicLibMonitorWorkaround = enableWorkaround;
		base.CheckResumeInterceptors(ref resume, enableWorkaround);
	}

	private void GDBSession_OnBeforeStop(GdbSession sender, StopEvent e)
	{
		workaroundPerformed = false;
	}

	protected override bool CheckCommandTimeout(string waitFor, bool acceptNull, EventWaitHandle wh, TimeSpan t)
	{
		// With a shared handle, each check waits up to 100 ms. It returns true while the handle
		// stays unsignaled and false once it is set, and the launchpad dialog is skipped.
		if (sharedWaitHandle != null)
			return !sharedWaitHandle.WaitOne(100, false);

		if (isWaitingForLaunchpad)
		{
			// The dialog can also end when wh is signaled. If the toolchain ran it, the result is
			// true unless the user cancelled. A null host or toolchain, or a false run, falls
			// through to the base timeout.
			var cc = new ConditionWaitContext()
			{
				Text = "Starting Android Session...\r\nThis normally takes several seconds, but may take up to a few minutes if you are using the simulator or a slow device.",
				AlternateWaitConditionEvent = wh
			};

			IGdbSessionHost host = HostHelpers.AppServices.ProjectRegistry;
			if (host != null && host.ActiveToolchain?.RunIndefiniteProgressOp(cc) == true)
				return !cc.CancelPressed;
		}

		return base.CheckCommandTimeout(waitFor, acceptNull, wh, t);
	}

	public void BeginStartupWait(string text)
	{
		isWaitingForLaunchpad = true;
	}

	public void EndStartupWait()
	{
		isWaitingForLaunchpad = false;
	}


	private class LibraryEntry
	{
		public string Path;
		public bool IsLoaded;
		public bool IsShared;
	}


	protected override bool TryParseLine(ref string lastCommand)
	{
		// Runs at most once per stop and never for sessions with a Java debug target. It returns
		// true only when a sharedlibrary reload succeeded.
		if (workaroundPerformed || (launchSettings != null && launchSettings.JavaDebugTarget != null))
			return false;

		workaroundPerformed = true;
		LogWithKind(TokenKind.Whitespace, "ObraVik for Android is trying to repair your breakpoints...");
		var inf = ExecuteCliCommand("info shared");
		if (inf == null || !inf.Succeeded || inf.OutputLines == null)
			return false;

		// r matches rows that have a load range. For example, "0x40001000 0x40002000 No
		// /lib/libfoo.so" gives IsLoaded false and IsShared true, and it sets valid. r2 matches
		// rows that start with whitespace and have no addresses.
		Regex r = new Regex("^(0x[0-9a-f]+)[ \\t]+(0x[0-9a-f]+)[ \\t]+(Yes|No)[ \\t]+(.*)$");
		Regex r2 = new Regex("^[ \\t]+(Yes|No)[ \\t]+(.*)$");

		// Keys are file names compared without case, so a later row for the same library replaces
		// an earlier one.
		var ops = new Dictionary<string, LibraryEntry>(StringComparer.CurrentCultureIgnoreCase);
		bool valid = false;

		foreach (string s in inf.OutputLines)
		{
			Match m = r.Match(s);
			LibraryEntry op = null;

			if (m.Success)
			{
				op = new LibraryEntry() { Path = m.Groups[4].ToString(), IsLoaded = m.Groups[3].ToString() == "Yes", IsShared = true };
				if (!op.IsLoaded)
					valid = true;
			}
			else if ((m = r2.Match(s)).Success)
			{
				op = new LibraryEntry() { Path = m.Groups[2].ToString(), IsLoaded = m.Groups[1].ToString() == "Yes", IsShared = false };
			}

			if (op != null)
				ops[Path.GetFileName(op.Path)] = op;
		}


		List<string> nameList = new List<string>();
		if (launchSettings == null)
			return false;

		string dir = null;
		// Any failure to read the directory, including a null path, leaves nameList empty and
		// leads to the branch below.
		try
		{
			dir = launchSettings.ExecutablesDir;
			foreach (var f in Directory.GetFiles(dir, "*.so"))
			{
				var ff = Path.GetFileName(f);
				nameList.Add(ff);
			}
		}
		catch
		{ }

		if (nameList.Count == 0)
		{
			if (!gdbServerIsTrusted)
				HostHelpers.AppServices.ShowError("ObraVik was not able to find any native libraries in " + dir +
					". This might be causing problems when setting breakpoints. Please try rebuilding your app.");

			return false;
		}

		bool updatedWatchpoints = false;

		if (valid)
		{
			inf = ExecuteCliCommand("sharedlibrary");
			if (inf != null && inf.Succeeded)
				updatedWatchpoints = true;
		}

		// After RemoveAt, the i-- keeps the index on the element that moved into the removed slot.
		// What remains are local libraries that info shared did not list.
		for (int i = 0; i < nameList.Count; i++)
		{
			if (ops.ContainsKey(nameList[i]))
				nameList.RemoveAt(i--);
		}

		return updatedWatchpoints;
	}

	private void GDBSession_OnModulesModified(GdbSession sender, StopEvent e)
	{
		if (e.Origin?.Results == null)
			return;

		if (launchSettings == null || launchSettings.Breakpoint == null)
			return;

		ulong addr = e.Origin.Results.GetULong("frame.addr");
		if (addr == 0)
			return;

		// Bit 0 is ignored on both sides, so a stop at 0x40001235 matches a hook at 0x40001234.
		if(((uint)addr&0xfffffffeU) == (linkerBreakpointAddress&0xfffffffeU))
			new Thread(RetryLinuxDebugBreakpoint).Start(e.Frame.Begin(true));
	}

	private void RetryLinuxDebugBreakpoint(object op)
	{
		using ((CommandScope)op)
		{
			// Reloads shared libraries, then sets pc to lr with bit 0 cleared. For example, lr
			// 0x40002001 gives pc 0x40002000.
			this.ExecuteCliCommand("sharedlibrary");
			this.ExecuteCommand("-gdb-set $pc = $lr & ~1");
		}
	}


	private void ShowErrorIfRequired(bool success, string error)
	{
		if (!success)
		{
			LogWithKind(TokenKind.Literal, error);
			LogWithKind(TokenKind.Literal, "Please close all background instances of Android Studio, Eclipse and DDMS and try again.");
		}
	}

	public override void Dispose()
	{
		// The Java launcher is disposed after the base session. The launched process is terminated
		// only if it is still running, termination errors are ignored, and it is disposed in every
		// case.
		if(adbReader != null)
			adbReader.Dispose();
		base.Dispose();
		if(javaLauncher != null)
			javaLauncher.Dispose();
		var p = launchSettings?.Process;
		if (p != null)
		{
			try
			{
				if (p.IsRunning)
					p.TerminateProgram();
			}
			catch { }
			p.Dispose();
		}
	}

	public AdbCommand.DeviceInfo Device
	{
		get
		{
			if (launchSettings == null)
				return null;
			return launchSettings.Device;
		}
	}

	public HashSet<int> ThreadIds { get { return launchSettings?.ExpectedChildProcesses; } }

	public override void OnBreakpointUpdated(int threadID, ref string name)
	{
		if (adbReader == null || adbReader.ThreadNames == null)
			return;

		// Only names of the form "Thread <number>" change. "Thread 1234" looks up 1234, and a
		// missing or empty entry leaves the name as it was.
		if (name == null || !name.StartsWith("Thread ") || !int.TryParse(name.Substring(7), out int tid))
			return;

		string displayName;
		adbReader.ThreadNames.TryGetValue(tid, out displayName);

		if (!string.IsNullOrEmpty(displayName))
			name = displayName;
	}

	public override DebuggerSession.SourceLocation ParseSymbolInfo()
	{
		if (launchSettings == null)
			return base.ParseSymbolInfo();

		// File is the application symbols path, and Line carries the adb process ID.
		return new DebuggerSession.SourceLocation() { File = launchSettings.ApplicationSymbolsPath, Line = launchSettings.AdbProcessID };
	}


	public bool ConnectToRemoteTarget(int port)
	{
		SemanticVersion ver = this.Version;
		if (!ver.IsTagged && ver.Major==6)
			MessageDialogs.ShowWarning("You are using an old Android NDK with GDB " + ver.ToString() + "that does not track dynamic library loading. Please update to NDK r8c or later and fully rebuild your project."); 

		// Tagged versions connect through the remote-android platform, first to launchSettings.Port and then
		// to launchSettings.AdbPort; success requires at least one thread frame. Untagged versions attach with
		// -target-select on the given port after setting up the linker workaround.
		if (ver.IsTagged)
		{
			var qsRes = ExecuteCliCommand("platform select remote-android");
			var availTargetsSupportRA = qsRes?.OutputLines?.FirstOrDefault(m => m.Contains("Platform: remote-android"));
			if (availTargetsSupportRA == null)
				return false;

			// Each platform step is judged by scanning GDB's output for marker text. The final
			// process connect is judged by whether any thread frame can be read.
			qsRes = ExecuteCliCommand($"platform connect connect://localhost:{launchSettings.Port}");

			var connectionOK = qsRes?.OutputLines?.FirstOrDefault(m => m.Contains("Connected: yes"));
			if (connectionOK == null)
				return false;

			var subprocStartRes = ExecuteCliCommand($"process connect connect://localhost:{launchSettings.AdbPort} -p gdb-remote");
			var frames = GetThreadFrames(-1, false, false, 1, 0);
			if (frames == null || frames.Length == 0)
				return false;
		}
		else
		{
			// Runs before -target-select. The memory map it uses comes from adb, not from GDB.
			ActivateLinkerWorkaround();

			var res = ExecuteCommand("-target-select remote :{0}", port);
			if (res == null || res.RawOutput == null || !res.RawOutput.ToLower().StartsWith("^connected"))
				return false;
		}

		if (launchSettings != null && launchSettings.JavaDebugTarget != null)
		{
			// The Java side starts only after the native attach succeeded. Its resume failures are
			// passed to ShowErrorIfRequired.
			javaLauncher = new AndroidDebugLauncher(launchSettings.JavaDebugTarget);
			javaLauncher.Manager.ResumeCompleted += ShowErrorIfRequired;
			javaLauncher.Manager.Start();
		}

		if (linkerBreakpoint != null)
		{
			// Reads the 16-bit value at the hook address with bit 0 cleared. A match with the
			// expected constant is logged. Any other integral value deletes the breakpoint and
			// zeroes the address, while a non-integral result keeps the breakpoint.
			var last = EvaluateExpression(string.Format("*((unsigned short *)0x{0:x})", linkerBreakpointAddress & 0xfffffffeU), -1, -1, true);
			var val = ExpressionEvaluator.ParseFromGDBValue(last, null, sizeof(ushort));
			var intVal = val as ExpressionValue.Integral;
			if (intVal != null)
			{
				int flags = (int)intVal.Value & 0xffff;
				if (flags == 18288)
					HandleAsyncRecord($"Found rtld_db_dlactivity() at 0x{linkerBreakpointAddress:x8}", true, TokenKind.Whitespace, null, DateTime.Now);
				else
				{
					HandleAsyncRecord("ObraVik was not able to find library load entry point in /system/bin/linker. Automatic symbol loading and startup debugging won't work.", true, TokenKind.Literal, null, DateTime.Now);
					linkerBreakpointAddress = 0;
					base.Options.DeleteBreakpoint(linkerBreakpoint);
					linkerBreakpoint = null;
				}
			}
		}

		return true;
	}

	/// <summary>
	/// Translates the file offsets stored in launchSettings.Breakpoint into runtime addresses by matching
	/// /system/bin/linker mappings from the process memory map. Example: mapping start 0x40000000
	/// with offset 0x1000 and an offset of 0x1234 gives 0x40000234.
	/// </summary>
	private void ActivateLinkerWorkaround()
	{
		if (linkerWorkaroundMode == AndroidDebugSubsystemSettings.LinkerWorkaroundMode.Disabled || launchSettings.Breakpoint == null)
			return;

		HandleAsyncRecord("Activating library load breakpoint bug workaround...", true, TokenKind.Whitespace, null, DateTime.Now);

		AdbCommand adb = new AdbCommand(System.IO.Path.Combine(HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath, "platform-tools\\adb.exe"), null) { TargetDevice = launchSettings.Device };
		var map = adb.GetProcessMemoryMap(launchSettings.PackageName, launchSettings.AdbProcessID, "maps");

		if (map != null)
		{
			bool foundMain = false, foundSub = false;
			// The groups capture the start, end and file offset in hex, then the path after the
			// permission, device and inode columns.
			Regex parse = new Regex("([0-9a-fA-F]+)-([0-9a-fA-F]+)[ \t]+[^ \t]+[ \t]+([0-9a-fA-F]+)[ \t]+[^ \t]+[ \t]+[^ \t]+[ \t]+([^ \t].*)");

			foreach (string s in map)
			{
				var m = parse.Match(s);
				if (m.Success && m.Groups[4].ToString().Trim() == "/system/bin/linker")
				{
					uint addrStart, addrEnd, fileOffset;
					if (uint.TryParse(m.Groups[1].ToString(), System.Globalization.NumberStyles.HexNumber, null, out addrStart) &&
						uint.TryParse(m.Groups[2].ToString(), System.Globalization.NumberStyles.HexNumber, null, out addrEnd) &&
						uint.TryParse(m.Groups[3].ToString(), System.Globalization.NumberStyles.HexNumber, null, out fileOffset))
					{
						// Each target offset is resolved by the first linker mapping whose range
						// [offset, offset + size) contains it. Later mappings cannot overwrite
						// that result.
						var size = unchecked(addrEnd - addrStart);

						if (!foundMain && launchSettings.Breakpoint.original >= fileOffset && launchSettings.Breakpoint.original < (fileOffset + size))
						{
							launchSettings.Breakpoint.main = (addrStart + (launchSettings.Breakpoint.original - fileOffset));
							foundMain = true;
						}

						if (!foundSub && launchSettings.Breakpoint.subProgramStart >= fileOffset && launchSettings.Breakpoint.subProgramStart < (fileOffset + size))
						{
							launchSettings.Breakpoint.subprogram = (addrStart + (launchSettings.Breakpoint.subProgramStart - fileOffset));
							foundSub = true;
						}
					}
				}
			}

			// Only the subprogram address becomes the hook. An unresolved main offset is zeroed
			// rather than left as a file offset.
			linkerBreakpointAddress = 0;
			if (foundSub)
				linkerBreakpointAddress = launchSettings.Breakpoint.subprogram;
			if (!foundMain)
				launchSettings.Breakpoint.main = 0U;
		}

		if (linkerWorkaroundMode == AndroidDebugSubsystemSettings.LinkerWorkaroundMode.EnabledWithEvenAddress)
			linkerBreakpointAddress &= 0xfffffffeU;

		if(linkerBreakpointAddress != 0)
		{
			try
			{
				// The AfterStop handler is attached only when the breakpoint resolved to at least
				// one location. Exceptions during creation are swallowed and leave no hook.
				var bp = base.Options.CreateBreakpointAtAddress(linkerBreakpointAddress, false, false);
				if (bp != null && bp.HasLocations)
				{
					this.AfterStop += GDBSession_OnModulesModified;
					this.linkerBreakpoint = bp;
				}
			}
			catch { } 
		}
	}
}
