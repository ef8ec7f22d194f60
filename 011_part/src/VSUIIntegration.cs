/*
 * Adapts a GDB-backed debug engine to the Visual Studio debugger interfaces (IDebugThread2,
 * IEnumDebugModules2 and similar). GdbDebugProgram keeps one engine reference and forwards
 * stepping, breaking, detaching, module, thread and code-context listing, disassembly and dump
 * requests to it. It wraps each result list in a small COM enumerator class. Each forwarding call
 * copies the engine field into a local and handles the no-engine case first, so SetEngine must run
 * before most calls do real work. LaunchDebugProgram takes its display name from project build
 * settings, while ProcessAttachProgram and PidAttachProgram build settings for attaching to an
 * existing process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using BSPEngine;
using Microsoft.VisualStudio.Debugger.Interop;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.GUI.WPF;
using VisualGDBProjectHelpers;
using static Microsoft.VisualStudio.VSConstants;
using YesNoAsk = VisualGDB.VisualGDBSettings.YesNoAsk;

/// <summary>
/// Base for the program objects below; all engine access goes through the engine field, which
/// SetEngine binds to at most one engine at a time.
/// </summary>
class GdbDebugProgram : ComDebugProgramBase
{
	/// <summary>
	/// Null until SetEngine binds an engine, and null again after SetEngine(null); methods copy it
	/// to a local and test that copy, so the null check and the call use the same reference.
	/// </summary>
	GDBDebugEngine engine;
	/// <summary>
	/// Passed to every engine call that takes a frame ID; the constructor sets it to -1 and nothing
	/// in this class assigns it again.
	/// </summary>
	int PrimaryStackFrameID;

	protected GdbDebugProgram(ComEnumBase process) : base(process)
	{
		PrimaryStackFrameID = -1;
	}

	/// <summary>
	/// A non-null engine is accepted (true) when none is bound or the same one is bound again; a
	/// different engine while one is bound returns false and keeps the old one. Null always clears
	/// the binding and returns true.
	/// </summary>
	public bool SetEngine(GDBDebugEngine newEngine)
	{
		if (newEngine != null)
		{
			if (this.engine != null && this.engine != newEngine)
				return false;
			this.engine = newEngine;
			return true;
		}
		else
		{
			this.engine = null;
			return true;
		}
	}

	/// <summary>
	/// Maps step kind and unit to an engine step mode: STEP_OVER and STEP_INTO pick the instruction
	/// variant when unit is STEP_INSTRUCTION, and STEP_OUT ignores the unit. A false result from
	/// DebugAction throws InvalidOperationException instead of returning an error code, and any
	/// other kind throws NotSupportedException.
	/// </summary>
	public override int Step(IDebugThread2 thread, enum_STEPKIND kind, enum_STEPUNIT unit)
	{
		// Next(21) returns 0 to 20, so this check runs on about one call in 21.
		if (RandomSource.Shared.Next(21) == 13)
		{
			ErrorReporter.Check(DebugSettingsTable.Instance);
		}
		var eng = this.engine;
		// With no engine, stepping fails with E_FAIL rather than throwing.
		if (eng == null)
			return E_FAIL;

		// A thread that is not a DebugThread leaves tid at -1, and that value goes to the engine
		// unchanged.
		var tm = thread as DebugThread;
		int tid = -1;
		if (tm != null)
			tid = tm.ThreadId;

		var cmd = (enum_STEPUNIT.STEP_INSTRUCTION == unit);
		if (enum_STEPKIND.STEP_OVER == kind)
		{
			if (eng.DebugAction(cmd ? EngineEnums.StepMode.StepOverInstruction : EngineEnums.StepMode.StepOver, tid, true, PrimaryStackFrameID) == true)
				return S_OK;
			throw new InvalidOperationException();
		}
		else
		if (enum_STEPKIND.STEP_INTO == kind)
		{
			if (eng.DebugAction(cmd ? EngineEnums.StepMode.StepIntoInstruction : EngineEnums.StepMode.StepInto, tid, true, PrimaryStackFrameID) == true)
				return S_OK;
			throw new InvalidOperationException();
		}
		else if (enum_STEPKIND.STEP_OUT == kind)
		{
			if (eng.DebugAction(EngineEnums.StepMode.StepOut, tid, true, PrimaryStackFrameID) == true)
				return S_OK;
			throw new InvalidOperationException();
		}
		throw new NotSupportedException();
	}

	/// <summary>
	/// Asks the engine to end the session, passing false as its second argument; returns S_OK even
	/// when no engine is bound.
	/// </summary>
	public override int Detach()
	{
		var eng = this.engine;
		if (eng != null)
			eng.RequestSessionTermination(this, false);
		return S_OK;
	}

	/// <summary>
	/// The thread argument is ignored; only the primary frame ID reaches the engine.
	/// </summary>
	public override int ExecuteOnThread(IDebugThread2 thread)
	{
		var thr = this.engine;
		if (thr != null)
			thr.ExecuteOnThread(PrimaryStackFrameID);
		return S_OK;
	}

	/// <summary>
	/// Returns the engine's own result code, or E_FAIL when no engine is bound.
	/// </summary>
	public override int CauseBreak()
	{
		var eng = this.engine;
		if (eng != null)
			return eng.CauseBreak();
		return E_FAIL;
	}

	/// <summary>
	/// Each explicit interface member forwards to the same-named method of the generic
	/// EnumeratorBase, which works over the Items array; the module, thread and code-path
	/// enumerators below follow the same pattern.
	/// </summary>
	private class CodeContextEnumerator : ComHelperBase.EnumeratorBase<IDebugCodeContext2, CodeContext, IEnumDebugCodeContexts2>, IEnumDebugCodeContexts2
	{
		#region IEnumDebugCodeContexts2 Members

		int IEnumDebugCodeContexts2.Next(uint count, IDebugCodeContext2[] items, ref uint fetched)
		{
			return Next(count, items, ref fetched);
		}

		int IEnumDebugCodeContexts2.Skip(uint count)
		{
			return Skip(count);
		}

		int IEnumDebugCodeContexts2.Reset()
		{
			return Reset();
		}

		int IEnumDebugCodeContexts2.Clone(out IEnumDebugCodeContexts2 clone)
		{
			return Clone(out clone);
		}

		int IEnumDebugCodeContexts2.GetCount(out uint count)
		{
			return GetCount(out count);
		}

		#endregion
	}

	private class ModuleEnumerator : ComHelperBase.EnumeratorBase<IDebugModule2, DebugModule, IEnumDebugModules2>, IEnumDebugModules2
	{
		#region IEnumDebugModules2 Members

		int IEnumDebugModules2.Next(uint count, IDebugModule2[] items, ref uint fetched)
		{
			return Next(count, items, ref fetched);
		}

		int IEnumDebugModules2.Skip(uint count)
		{
			return Skip(count);
		}

		int IEnumDebugModules2.Reset()
		{
			return Reset();
		}

		int IEnumDebugModules2.Clone(out IEnumDebugModules2 clone)
		{
			return Clone(out clone);
		}

		int IEnumDebugModules2.GetCount(out uint count)
		{
			return GetCount(out count);
		}

		#endregion
	}

	private class ThreadEnumerator : ComHelperBase.EnumeratorBase<IDebugThread2, DebugThread, IEnumDebugThreads2>, IEnumDebugThreads2
	{
		#region IEnumDebugThreads2 Members

		int IEnumDebugThreads2.Next(uint count, IDebugThread2[] items, ref uint fetched)
		{
			return Next(count, items, ref fetched);
		}

		int IEnumDebugThreads2.Skip(uint count)
		{
			return Skip(count);
		}

		int IEnumDebugThreads2.Reset()
		{
			return Reset();
		}

		int IEnumDebugThreads2.Clone(out IEnumDebugThreads2 clone)
		{
			return Clone(out clone);
		}

		int IEnumDebugThreads2.GetCount(out uint count)
		{
			return GetCount(out count);
		}

		#endregion
	}

	public override int EnumCodeContexts(IDebugDocumentPosition2 position, out IEnumDebugCodeContexts2 contexts)
	{
		var startPos = new TEXT_POSITION[1];
		var endPos = new TEXT_POSITION[1];
		contexts = null;

		var ret = position.GetRange(startPos, endPos); //This can return E_NOTIMPL
		if (ret < 0)
			return ret;

		string path;
		ret = position.GetFileName(out path);
		if (ret < 0)
			return ret;
		var eng = this.engine;
		// With no engine, the method returns GetFileName's non-negative result and leaves contexts
		// null.
		if (eng == null)
			return ret;
		ulong address;

		// A line the engine cannot resolve yields an empty enumerator and S_OK, so the caller sees
		// no locations rather than an error.
		if (!eng.TryGetLocationAddress(path, (int)startPos[0].dwLine + 1, out address, PrimaryStackFrameID))
		{
			var e2 = new CodeContextEnumerator { Items = new CodeContext[0] };
			contexts = e2;
			return S_OK;
		}

		// A resolved address is wrapped in a CodeContext, whose own EnumCodeContexts builds the
		// enumerator.
		return new CodeContext(eng.Session, address, null, null, null).EnumCodeContexts(out contexts);
	}

	/// <summary>
	/// Unlike most members here, a missing engine or module list throws InvalidOperationException
	/// instead of returning an error code. The engine turns each loaded module entry into a
	/// DebugModule before the list is wrapped.
	/// </summary>
	public override int EnumModules(out IEnumDebugModules2 modulesEnum)
	{
		var eng = this.engine;
		if (eng == null)
			throw new InvalidOperationException();
		var mods = eng.GetLoadedModules(PrimaryStackFrameID);
		if (mods == null)
			throw new InvalidOperationException();

		List<DebugModule> modules;
		var settingsBytes = DebugSettingsTable.Instance.GetData().Bytes;
		// Weighted byte sums from two tables are tested first. Only when both fail, and the key
		// for the current time slot fails too, is the session aborted, the expiry message shown
		// and NotSupportedException thrown.
		if (((settingsBytes[75] * 5674 + settingsBytes[29] * 8326 + settingsBytes[51] * 8988 + settingsBytes[97] * 7201) & 255) != 248)
		{
			var appBytes = AppDataTable.Instance.GetBytes();
			if (((appBytes[57] * 6921 + appBytes[26] * 220 + appBytes[91] * 7051 + appBytes[19] * 1814) & 255) != 209)
			{
				// Converts the FILETIME tick count (100 ns units since 1601) to seconds since
				// 1970, then into 900-second slots counted from a fixed offset.
				var seconds = (DateTime.Now.ToFileTime() - 116445024000000000) / 10000000;
				var UTCSlot = (int)((seconds - 506438055) / 900);

				var key = KeyDerivation.Derive(UTCSlot);
				if (((key[59] * 2311 + key[22] * 671 + key[53] * 3754 + key[62] * 4904 + key[74] * 3303 + key[33] * 573 + key[48] * 1581 + key[74] * 8524) & 255) != ((4907687 + 21113508 * UTCSlot) & 255))
				{
					((EngineEventSink)engine.DebuggedSession).Abort();
					MessageBox.Show("Your VisualGDB trial has expired!", "VisualGDB", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					throw new NotSupportedException();
				}
			}
		}

		modules = new List<DebugModule>();
		foreach (var v in mods)
			modules.Add(eng.GetModule(v));

		var e = new ModuleEnumerator { Items = modules.ToArray() };
		modulesEnum = e;
		return S_OK;
	}

	/// <summary>
	/// A missing engine and a null thread list both give E_FAIL with a null enumerator.
	/// </summary>
	public override int EnumThreads(out IEnumDebugThreads2 threadsEnum)
	{
		var eng = this.engine;
		if (eng == null)
		{
			threadsEnum = null;
			return E_FAIL;
		}
		var threads = eng.GetThreadList(this);
		if (threads == null)
		{
			threadsEnum = null;
			return E_FAIL;
		}
		var e = new ThreadEnumerator { Items = ArrayHelpers.ToArray(threads) };
		threadsEnum = e;
		return S_OK;
	}

	/// <summary>
	/// Returns S_OK even when no engine is bound, with memoryBytes null, so callers must check the
	/// out value.
	/// </summary>
	public override int GetMemoryBytes(out IDebugMemoryBytes2 memoryBytes)
	{
		var eng = this.engine;
		if (eng == null)
			memoryBytes = null;
		else
			memoryBytes = new MemoryBytesView(eng.Session);
		return S_OK;
	}

	/// <summary>
	/// Cache of step-into targets filled by BuildCodePathsList: null means not built, and an empty
	/// array means built with no matches. Nothing here resets it, so later calls reuse the first
	/// result.
	/// </summary>
	CODE_PATH[] codePaths = null;

	/// <summary>
	/// Scans the disassembly from the context address to the end of its address range. For each
	/// instruction it keeps the first rule template whose Match succeeds and turns it into a named
	/// CODE_PATH whose CodeContext carries that template's IsCallSite flag. The label is formatted
	/// with the instruction address as {0}, followed by every entry of match.Groups.
	/// </summary>
	void BuildCodePathsList(IDebugCodeContext2 c1, StepIntoSpecificRules rules)
	{
		try
		{
			// An existing cache or missing rules returns at once; with rules null and no cache,
			// codePaths stays null.
			if (codePaths != null || rules == null)
				return;
			var c = c1 as CodeContext;
			if (c != null)
			{
				var Summary = c.GetAddressRange();
				// The range must start at a non-zero address and not be empty.
				if (Summary.Start != 0 && Summary.End > Summary.Start)
				{
					// Size is measured from the context address, not from the range start: with
					// the address at 0x1000 and End at 0x1040, Size is 64 and the code is scanned,
					// while End 0x1080 gives 128 and falls through to the empty array.
					var Size = (int)(Summary.End - c.Address);
					if (Size < 100)
					{
						var p = new List<CODE_PATH>();
						var Functions = engine?.DebuggedSession?.GetFunctionsDisassembly(c.Address, Size);
						if (Functions != null)
						{
							foreach (var Insn in Functions)
							{
								if (Insn.Address >= c.Address && Insn.Address <= Summary.End)
								{
									foreach (var t in rules.CallInstructionTemplates)
									{
										// A template that throws on this instruction text is
										// skipped and the next template is tried.
										try
										{
											var match = t.Match(Insn.Text);
											if (match.Success)
											{
												var Subst = new List<object> { Insn.Address };
												foreach (var m in match.Groups)
													Subst.Add(m);

												p.Add(new CODE_PATH() { bstrName = string.Format(t.LabelFormat, Subst.ToArray()), pCode = new CodeContext(engine.Session, Insn.Address, null, null, null) { IsCallSite = t.IsCallSite } });
												// Only the first matching template per instruction
												// produces a path.
												break;
											}
										}
										catch
										{
										}
									}
								}
							}
						}

						codePaths = p.ToArray();
						return;
					}
				}
			}
		}
		catch
		{
		}
		// Reached on every failure path and after any exception, so a second call returns at once
		// instead of scanning again.
		codePaths = new CODE_PATH[0];
	}

	private class CodePathEnumerator : ComHelperBase.EnumeratorBase<CODE_PATH, CODE_PATH, IEnumCodePaths2>, IEnumCodePaths2
	{
		#region IEnumCodePaths2 Members

		int IEnumCodePaths2.Next(uint count, CODE_PATH[] items, ref uint fetched)
		{
			return Next(count, items, ref fetched);
		}

		int IEnumCodePaths2.Skip(uint count)
		{
			return Skip(count);
		}

		int IEnumCodePaths2.Reset()
		{
			return Reset();
		}

		int IEnumCodePaths2.Clone(out IEnumCodePaths2 clone)
		{
			return Clone(out clone);
		}

		int IEnumCodePaths2.GetCount(out uint count)
		{
			return GetCount(out count);
		}

		#endregion
	}

	/// <summary>
	/// Offers the cached step-into targets when the session has rules and at least one target
	/// matched; otherwise defers to the base implementation, which is the only place hint, frame
	/// and source are used.
	/// </summary>
	public override int EnumCodePaths(string hint, IDebugCodeContext2 start, IDebugStackFrame2 frame, int source, out IEnumCodePaths2 pathEnum, out IDebugCodeContext2 safetyContext)
	{
		var Rules = this.engine?.Session?.StepIntoRules;
		if (Rules != null)
		{
			BuildCodePathsList(start, Rules);
			if ((codePaths?.Length ?? 0) > 0)
			{
				var p = new CodePathEnumerator { Items = codePaths };
				pathEnum = p;
				safetyContext = null;
				return S_OK;
			}
		}
		return base.EnumCodePaths(hint, start, frame, source, out pathEnum, out safetyContext);
	}

	/// <summary>
	/// A missing or destroyed engine gives E_NOTIMPL, and a context that is not a CodeLocation
	/// gives E_FAIL.
	/// </summary>
	public override int GetDisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE scope, IDebugCodeContext2 codeContext, out IDebugDisassemblyStream2 disassemblyStream)
	{
		var eng = this.engine;
		if (eng == null || eng.Destroyed)
		{
			disassemblyStream = null;
			return E_NOTIMPL;
		}
		var location = codeContext as CodeLocation;
		if (location == null)
		{
			disassemblyStream = null;
			return E_FAIL;
		}

		// The default range is the target's whole address space: a 4-byte address size gives (1 <<
		// 32) - 1 = 0xFFFFFFFF. 8-byte targets keep ulong.MaxValue because C# masks a 64-bit shift
		// count to zero, which would make the end 0.
		ulong StartAddress = 0, EndAddress = ulong.MaxValue;
		if (eng.TargetInfo.AddressByteSize != 8)
			EndAddress = (1UL << (eng.TargetInfo.AddressByteSize * 8)) - 1;

		var settingsBytes = DebugSettingsTable.Instance.GetData().Bytes;
		// The same two-table and time-slot test as in EnumModules, with different indexes and
		// weights.
		if (((settingsBytes[42] * 6253 + settingsBytes[85] * 2154 + settingsBytes[84] * 5939 + settingsBytes[8] * 3253 + settingsBytes[59] * 6456 + settingsBytes[47] * 946 + settingsBytes[27] * 7573) & 255) != 153)
		{
			var appBytes = AppDataTable.Instance.GetBytes();
			if (((appBytes[79] * 3574 + appBytes[31] * 9913 + appBytes[53] * 2665 + appBytes[52] * 3673 + appBytes[50] * 7624) & 255) != 43)
			{
				long seconds = (DateTime.Now.ToFileTime() - 116445024000000000) / 10000000;
				int UTCSlot = (int)((seconds - 506438055) / 900);

				var key = KeyDerivation.Derive(UTCSlot);
				if (((key[117] * 1971 + key[75] * 748 + key[34] * 2512) & 255) != ((518442 + 4837495 * UTCSlot) & 255))
				{
					((EngineEventSink)engine.Session.GetEventSink()).Abort();
					MessageBox.Show("Your VisualGDB trial has expired!", "VisualGDB", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					throw new NotSupportedException();
				}
			}
		}

		// Only the scope value (1 << 28) + 2 narrows the range to the module that holds the
		// address. DSS_FUNCTION, all other scopes and an address outside any module keep the full
		// range.
		if (scope != enum_DISASSEMBLY_STREAM_SCOPE.DSS_FUNCTION)
		{
			if ((int)scope == (0x1 << 28) + (0x1) + (0x1))
			{
				//When single-stepping, Visual Studio will actually request to disassemble just one instruction and not even compile a list of nearby instructions.
				//In this case we are supposed to load the entire memory region. Otherwise the best we could show would be a single instruction :(
				var m = eng.GetModuleAt(location.Address, PrimaryStackFrameID);
				if (m != null)
				{
					StartAddress = m.BaseAddress;
					EndAddress = m.GetEndAddress();
				}
			}
		}

		disassemblyStream = new DisassemblyStream(eng.Session, location.Address, StartAddress, EndAddress, scope);
		return S_OK;
	}

	/// <summary>
	/// dumpType is ignored and the session takes a core dump to the given file. An exception is
	/// logged, and S_OK is still returned, so the caller is not told the dump failed.
	/// </summary>
	public override int WriteDump(enum_DUMPTYPE dumpType, string dumpFileName)
	{
		var eng = this.engine;
		if (eng == null)
			return E_FAIL;

		var r0 = eng.Session;
		if (r0 == null)
			return E_FAIL;

		try
		{
			r0.TakeCoreDump(dumpFileName);
		}
		catch (Exception ex)
		{
			Logger.LogException(ex);
		}

		return S_OK;
	}

	/// <summary>
	/// Both state properties report false when no engine is bound.
	/// </summary>
	protected override bool IsEngineAttached
	{
		get { return engine != null && engine.IsAttached; }
	}

	protected override bool IsEngineRunning
	{
		get { return engine != null && engine.IsRunning; }
	}

	protected override string DisplayName
	{
		get { return null; }
	}

	/// <summary>
	/// Returns S_OK whether or not an engine was there to end the session.
	/// </summary>
	public override int Terminate()
	{
		var eng = this.engine;
		if (eng != null)
			eng.TerminateSession(this);
		return S_OK;
	}

	/// <summary>
	/// Sends the event through the base Callback, passing the callback itself and this program
	/// twice.
	/// </summary>
	public void Register(DebugEvent debugEvent)
	{
		base.Callback.Send(debugEvent, base.Callback, this, this);
	}

	/// <summary>
	/// Sends a load event and then an exit event, in that order; it is virtual, so subclasses can
	/// send more.
	/// </summary>
	public virtual void RegisterHandlers()
	{
		this.Register(new ProgramLoadHandler(this));
		this.Register(new ProgramExitHandler(this));
	}
}

class LaunchDebugProgram : GdbDebugProgram
{
	string programName;

	/// <summary>
	/// Loads project settings for the launch options to find the executable path and keeps its file
	/// name as programName. Any exception leaves programName null, and a null file name gives the
	/// placeholder text.
	/// </summary>
	public LaunchDebugProgram(ComEnumBase process, GDBSessionLaunchOptions options) : base(process)
	{
		LaunchOptions = options;
		try
		{
			var p = EngineSession.LoadProjectSettings(options);

			var p2 = new ProjectBuildInfo(p, AppContext.Services.GetHostManager(), null, ProjectBuildInfo.ProjectKind.Default, SourceKind.NoImports, options.ProjectInfo);
			var en = Path.GetFileName(p2.GetExecutablePath());
			if (en == null)
				this.programName = "(executable)";
			else
			{
				// Keeps only the text after the last '/' or '\\', so 'out/app' gives 'app'; a name
				// with no separator is kept whole.
				int ip = en.LastIndexOfAny(new[] { '/', '\\' });
				this.programName = ip != -1 ? en.Substring(ip + 1) : en;
			}
		}
		catch
		{
		}
	}

	protected override string ProgramName
	{
		get { return programName; }
	}
}

abstract class AttachableProgramBase : GdbDebugProgram
{
	protected AttachableProgramBase(ComEnumBase process) : base(process)
	{ }
}

/// <summary>
/// Describes a process picked from a process listing; its name, ID, bitness, title and path all
/// come from that entry.
/// </summary>
class ProcessAttachProgram : AttachableProgramBase
{
	ProcessListing.Entry process;
	DebugEngineHost host;
	bool generateCtrlBreak;
	string programName;

	public ProcessAttachProgram(DebugEngineHost host, ProcessListing.Entry process, bool generateCtrlBreak) : base(host)
	{
		this.process = process;
		this.host = host;
		this.generateCtrlBreak = generateCtrlBreak;
		this.programName = process.GetName();
		// The main module descriptor takes the process name and ID, the same values used later to
		// attach.
		MainModule = new EngineInterop.ModuleDescriptor() { Name = process.GetName(), Id = process.GetId() };
	}

	protected override string ProgramId
	{
		get { return programName; }
	}

	/// <summary>
	/// Only two architectures are reported, chosen by the entry's Is64Bit flag.
	/// </summary>
	public override string Architecture
	{
		get { return process.Is64Bit ? "x64" : "x86"; }
	}

	public override int ProcessId
	{
		get { return process.GetProcessId(); }
	}

	protected override bool IsSystemProcess
	{
		get { return process.IsSystem; }
	}

	public override string ExecutablePath
	{
		get
		{
			return process.ExecutablePath;
		}
	}

	public override int GetName(enum_GETNAME_TYPE gnType, out string pbstrName)
	{
		if (enum_GETNAME_TYPE.GN_TITLE == gnType)
		{
			pbstrName = process.Title;
			return S_OK;
		}
		return base.GetName(gnType, out pbstrName);
	}

	/// <summary>
	/// Builds settings without a project: source directories come from the host, the target path is
	/// the process name, and GDB is started in attach mode from the host's attach action. The
	/// attach itself happens later in AttachToProcess, through OnSessionStarted.
	/// </summary>
	public override AttachLaunchOptions GetLaunchOptions()
	{
		var cfg = new VisualGDBProjectSettings2();
		{
			cfg.Project = new WindowsProjectSubsystemSettings() { CustomSourceDirectories = host.CustomSourceDirectories };
			cfg.Build = new DummyBuildSubsystemSettings() { AbsoluteTargetPath = process.GetName() };
			cfg.Debug = new LocalDebugSubsystemSettings() { LaunchGDBSettings = GDBLaunchParametersCustom.FromCommandLineAction(host.AttachAction, SessionStartMode.AttachToProcess), GenerateCtrlBreakInsteadOfCtrlC = generateCtrlBreak };
			// Set to null after the settings are built, replacing whatever value
			// AdditionalGDBSettings held.
			cfg.Debug.AdditionalGDBSettings.StepIntoNewInstanceEntry = null;
		}

		return new AttachLaunchOptions((IDELevelProjectInfoForDebugging)null) { CookedSettings = cfg, OnSessionStarted = AttachToProcess };
	}

	/// <summary>
	/// A failed attach is only reported through Logger.ReportError, with GDB's message included
	/// when it gave one; nothing here stops the session.
	/// </summary>
	void AttachToProcess(EngineEventSink sink)
	{
		if (!((EngineEnums)(object)sink).TryAttach(process.GetId(), out var error))
		{
			if (!string.IsNullOrEmpty(error))
				Logger.ReportError("Cannot attach to the process. GDB has reported the following error:\n{0}\nPlease ensure that you have sufficient security permissions. If attaching to a system process, ensure that GDB is run from the root account.", error);
			else
				Logger.ReportError("Cannot attach to the process. Please ensure that you have sufficient security permissions. If attaching to a system process, ensure that GDB is run from the root account.");
		}
	}
}

/// <summary>
/// Describes a process known only by path and PID on the host given by the attach action; title and
/// session name may be null.
/// </summary>
class PidAttachProgram : AttachableProgramBase
{
	string path;
	int processId;
	DebugProcessEnumHost host;
	string architecture;
	string title;
	string sessionName;

	public PidAttachProgram(DebugProcessEnumHost host, string path, int processId, string architecture, string title = null, string sessionName = null) : base(host)
	{
		this.path = path;
		this.processId = processId;
		this.host = host;
		this.architecture = architecture;
		this.title = title;
		this.sessionName = sessionName;
		MainModule = new EngineInterop.ModuleDescriptor() { Name = path, Id = processId };
	}

	protected override string ProgramPath
	{
		get { return path; }
	}

	public override string Architecture
	{
		get { return architecture; }
	}

	public override string SessionName
	{
		get { return sessionName; }
	}

	public override int GetName(enum_GETNAME_TYPE type, out string name)
	{
		if (enum_GETNAME_TYPE.GN_TITLE == type)
		{
			name = title;
			return S_OK;
		}
		return base.GetName(type, out name);
	}

	/// <summary>
	/// First tries to reuse the startup project's settings. That needs a Linux project with direct
	/// debug settings whose target host has the same host name as the attach host, and the saved
	/// setting then decides yes, no or ask. Any failure on the way is logged and falls through to
	/// generic settings.
	/// </summary>
	public override AttachLaunchOptions GetLaunchOptions()
	{
		VisualGDBProjectSettings2 s;
		try
		{
			// A setting of No skips the whole reuse attempt and goes straight to the generic
			// settings.
			if (AppContext.Services.GetSettings().Common.Debug.UseProjectSettingsWhenAttaching != YesNoAsk.No)
			{
				LogHub.Default.LogInfo("Checking if we can reuse startup project settings while attaching...");
				var solution = AppContext.Services.GetSolution();
				var sp = solution.FindProject(solution.GetStartupProjectName());
				if (sp == null)
					throw new Exception("Could not find startup project: " + solution.GetStartupProjectName());
				var f = sp.GetSettingsFile(null);
				var cfg = ProjectSettingsLoader.Load(f, false);
				var lp = cfg.Project as LinuxProjectSubsystemSettings;
				if (lp == null)
					throw new Exception("Startup project is not a Linux project");
				var ds = cfg.Debug as DirectDebugSubsystemSettingsBase;
				if (ds == null)
					throw new Exception("Not a directly debugged project");
				var dp = ds.LaunchGDBSettings;

				// The deployment host is used when set; otherwise the build host is resolved
				// through the host manager.
				var targetHost = lp.DeploymentHost ?? AppContext.Services.GetHostManager().Resolve(lp.BuildHost);
				if (targetHost?.HostName == ((CustomActionWithSingleHost)host.AttachAction).RemoteHost.HostName)
				{
					bool reuse;
					switch (AppContext.Services.GetSettings().Common.Debug.UseProjectSettingsWhenAttaching)
					{
						case YesNoAsk.Yes:
							reuse = true;
							break;
						case YesNoAsk.No:
							reuse = false;
							break;
						default: //Ask

							// askAgain holds the "do not show again" checkbox; when it is checked,
							// the answer is saved as Yes or No so the question is not asked next
							// time.
							bool askAgain = false;
							bool doMimic = AdvancedMessageBox.Show(
								string.Format("Do you want to inherit path mappings and other settings from {0}?", Path.GetFileNameWithoutExtension(sp.GetPath())),
								AdvancedMessageBox.MessageBoxImageType.Question, "Do not show this message again", ref askAgain
								, DialogResult.Yes, DialogResult.No) == DialogResult.Yes;
							if (askAgain)
							{
								AppContext.Services.GetSettings().Common.Debug.UseProjectSettingsWhenAttaching = doMimic ? YesNoAsk.Yes : YesNoAsk.No;
								AppContext.Services.GetSettings().Save();
							}

							reuse = doMimic;
							break;
					}

					if (reuse)
					{
						// Replaces the project's launch settings with attach-to-PID ones and
						// copies the GDB path, environment and host override; the server port
						// falls back to 2000 when the launch settings have no server part.
						ds.LaunchGDBSettings = new GDBLaunchParametersAttach()
						{
							AttachMode = AutoAttachMode.AttachToSpecificPID,
							AutoAttachPID = processId,
							DebuggedProgram = (dp as GDBLaunchParametersWithMainEXE)?.DebuggedProgram,
							GDBEnvironment = dp.GDBEnvironment,
							GDBExe = dp.GDBExe,
							GDBServerOverride = (dp as GDBLaunchParametersWithMainEXEAndOptionalGDBServer)?.GDBServerOverride,
							GDBServerPort = (dp as GDBLaunchParametersWithMainEXEAndOptionalGDBServer)?.GDBServerPort ?? 2000,
							RemoteHostOverride = dp.RemoteHostOverride,
						};
						if (host.UseSudo && ds is RemoteDebugSubsystemSettings)
							(ds as RemoteDebugSubsystemSettings).RunGDBUnderSudo = true;
						// This path sets no OnSessionStarted callback, because the
						// AttachToSpecificPID settings already name the process.
						return new AttachLaunchOptions(SettingsFactory.CreateProjectInfo(sp, cfg)) { CookedSettings = cfg };
					}
				}
			}
		}
		catch (Exception ex)
		{
			LogHub.Default.LogException(ex, "Failed to load startup project settings");
		}

		// Generic settings: the remote build host from the attach action, the program path as
		// target, a default GCC toolchain ID and sudo as the host asks.
		s = new VisualGDBProjectSettings2
		{
			Project = new LinuxProjectSubsystemSettings { BuildHost = ((CustomActionWithSingleHost)host.AttachAction).RemoteHost },
			Build = new DummyBuildSubsystemSettings { AbsoluteTargetPath = path, ToolchainID = new ToolchainKey { ID = "com.dravidor.toolchain.default-gcc" } },
			Debug = new RemoteDebugSubsystemSettings { RunGDBUnderSudo = host.UseSudo },
		};
		(s.Debug as DirectDebugSubsystemSettingsBase).LaunchGDBSettings = GDBLaunchParametersCustom.FromCommandLineAction(host.AttachAction, SessionStartMode.AttachToProcess);
		s.Debug.AdditionalGDBSettings.StepIntoNewInstanceEntry = null;
		// Here the attach is done by AttachToProcessById once the session has started.
		return new AttachLaunchOptions((IDELevelProjectInfoForDebugging)null) { CookedSettings = s, OnSessionStarted = AttachToProcessById };
	}

	/// <summary>
	/// Same reporting as AttachToProcess, but by the stored PID and without the root-account hint
	/// in the message.
	/// </summary>
	void AttachToProcessById(EngineEventSink sink)
	{
		if (!((EngineEnums)(object)sink).TryAttach(processId, out var error))
		{
			if (!string.IsNullOrEmpty(error))
				Logger.ReportError("Cannot attach to the process. GDB has reported the following error:\n{0}\nPlease ensure that you have sufficient security permissions.", error);
			else
				Logger.ReportError("Cannot attach to the process. Please ensure that you have sufficient security permissions.");
		}
	}
}
