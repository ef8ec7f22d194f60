/*
 * Runs instrumenting-profiler analysis over a GDB session on top of an instrumented ELF copy.
 * Attach requires the InstrumentingProfilerInitialized breakpoint and hooks the debugger's
 * BeforeStop event. When that breakpoint is hit, a background thread reads the stack limits, clock
 * and control-variable addresses from the target and writes pending settings there; other stops
 * are checked for stack-overflow hooks and buffer-overflow reports. Per-function enable bits live
 * in a local bitmap, which SetSymbols must size first; SetFunctionFlag edits it, and
 * FlushFunctionFlags writes it to the target in 32-bit words once the session is running.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using LanlaLix.Logic;
using System.Linq;

public class ProfilerSession : InstrumentedBinary, InstrumentationEngine.IAnalysisHost, InstrumentationEngine.IInstrumentationSink, IWriter
{
	private readonly EmbeddedDynamicAnalysisSettings settings;
	private readonly string stackTopSymbol;
	private bool isRunning;
	private NameDemangler demangler;
	private FunctionLocationTable functionLocations;
	private FunctionFilter functionFilter;
	private readonly bool disableEntryPoints;
	public readonly Dictionary<string, RTOSObject> rtosObjects;
	private uint rtosFlags;
	public readonly EmbeddedRTOSProfile rtosProfile;
	public readonly AnalysisFeature? analysisFeature;
	private bool stopOnOverflow;
	/// <summary>
	/// Counts hits of the initialization breakpoint since the last MarkFlagsDirty; from the fourth
	/// hit on, the session reports being stuck instead of starting again.
	/// </summary>
	private int entryPointHitCount;
	/// <summary>
	/// At most one step-out breakpoint is tracked at a time: a new one deletes the previous one,
	/// and hitting it clears the field.
	/// </summary>
	private DebuggerSession.BreakpointManager.Breakpoint2 stepOutBreakpoint;
	private SymbolEntry[] functions;
	private InstrumentationEngine.IStopListener target;
	/// <summary>
	/// Recorded when the stack verifier limit is written. stackLimit is stackBase minus the stack
	/// size and is later compared with the target's limit to decide whether stackBase still
	/// applies.
	/// </summary>
	private ulong stackBase;
	private ulong stackLimit;
	/// <summary>
	/// One entry per 32 functions: bit i%32 of entry i/32 enables function i, and IsDirty marks
	/// words that FlushFunctionFlags must write.
	/// </summary>
	private FlagEntry[] functionFlags;
	/// <summary>
	/// Target addresses resolved at start-up. Their users treat 0 as not found and skip or refuse
	/// the access.
	/// </summary>
	private ulong applicationClockAddress;
	private ulong stopOnOverflowAddress;
	private ulong profilerOverheadAddress;
	private IMemoryAccessor memory;
	private DebuggerSession debugger;
	private ulong rtosFlagsAddress;
	/// <summary>
	/// Only the first flushed word of the session is read back to check the write.
	/// </summary>
	private bool flagWriteVerified;

	/// <summary>
	/// Instruments a copy of the ELF file at <paramref name="path"/> (see InstrumentedBinary, with
	/// its symbol index loaded) for the dynamic analysis of one debug session. settings say which
	/// analyses run; stackTopSymbol names the symbol whose address is the stack base when none is
	/// set explicitly; rtosProfile and rtosObjects (by type name) describe the RTOS whose objects
	/// are traced (null and empty without one); disableEntryPoints leaves the profiler's entry
	/// points alone.
	/// </summary>
	public ProfilerSession(string path, InstrumentationEngine.IInstrumentationSink host, NonInstrumentableFunctionCollection nonInstrumentableFunctions, EmbeddedDynamicAnalysisSettings settings, string stackTopSymbol, bool disableEntryPoints, EmbeddedRTOSProfile rtosProfile, Dictionary<string, RTOSObject> rtosObjects, AnalysisFeature? analysisFeature, DebugInfoBinding[] bindings = null)
		: base(path, host, nonInstrumentableFunctions, true, bindings)
	{
		this.settings = settings;
		this.stackTopSymbol = stackTopSymbol;
		this.disableEntryPoints = disableEntryPoints;
		this.rtosProfile = rtosProfile;
		// rtosObjects is never null after construction.
		this.rtosObjects = rtosObjects ?? new Dictionary<string, RTOSObject>();
		this.analysisFeature = analysisFeature;
	}

	public bool IsRunning
	{
		get
		{
			return this.isRunning;
		}
		private set
		{
			this.isRunning = value;
		}
	}

	/// <summary>
	/// Forces the next flush to rewrite every word with any bit set, and resets the entry-point hit
	/// counter; words whose bits are all clear keep their current dirty state.
	/// </summary>
	public void MarkFlagsDirty()
	{
		entryPointHitCount = 0;
		if (functionFlags != null)
			for (int i = 0; i < this.functionFlags.Length; i++)
				if (this.functionFlags[i].Flags != 0)
					this.functionFlags[i].IsDirty = true;
	}

	/// <summary>
	/// Throws if the program has no resolvable InstrumentingProfilerInitialized location. The
	/// breakpoint's UserData is this session, which is how OnBeforeStop recognizes it; debugger and
	/// memory are stored only after that check.
	/// </summary>
	public void Attach(DebuggerSession gdb, IMemoryAccessor memoryAccessor)
	{
		string error;
		var breakpoint = gdb.Options.TryCreateBreakpoint("InstrumentingProfilerInitialized", out error, false);
		if (breakpoint == null || !breakpoint.HasLocations)
			throw new System.Exception("The debugged program does not contain the instrumenting profiler framework");
		breakpoint.UserData = this;
		gdb.BeforeStop += OnBeforeStop;
		debugger = gdb;
		memory = memoryAccessor;
	}

	public bool SupportsFunctionInstrumentation
	{
		get
		{
			return this.settings.RealTimeWatch?.SupportFunctionInstrumentation ?? false;
		}
	}

	public InstrumentationEngine.IStopListener Target
	{
		get
		{
			return this.target;
		}
		set
		{
			this.target = value;
		}
	}

	public event EventHandler Started;

	/// <summary>
	/// Handles the initialization breakpoint, a step-out breakpoint set after a stack overflow, and
	/// signal stops in the stack verifier hooks or the buffer-overflow reporter. Longer work runs
	/// on new threads that own the scope taken from operation.Begin and dispose it when done.
	/// </summary>
	private void OnBeforeStop(GdbSession session, StopEvent stopEvent)
	{
		DebuggerSession gdbController = (DebuggerSession)session;
		var record = stopEvent.Origin;
		var thread = stopEvent.Thread;
		var operation = stopEvent.Frame;
		var reason = stopEvent.StopReason;
		var bpt = stopEvent.Payload;
		if (stopEvent.StopReason == GDBController.KnownStopReason.Breakpoint && bpt == (object)this)
		{
			// Post-increment: hits with counts 0, 1 and 2 start the profiler, while the fourth and
			// later hits only log errors until MarkFlagsDirty resets the count.
			if (this.entryPointHitCount++ >= 3)
			{
				session.LogError("Debug session is stuck at dynamic analysis entry point.");
				session.LogError("This could happen if your program is firing interrupts or calling small functions too often.");
				session.LogError("Please try un-instrumenting some of the functions executed from interrupt handlers or increase optimization.");
			}
			else
			{
				// The scope is taken on this thread but disposed by the worker, so it stays open
				// until setup finishes.
				var scope = operation.Begin(true);
				IsRunning = true;
				new System.Threading.Thread(() =>
				{
					using (scope)
					{
						Started?.Invoke(this, EventArgs.Empty);

						try
						{
							ulong stackSize, stackBaseAddress;
							// Nothing is set up here in Programmatic mode. Explicit modes take the
							// size from settings; the others use stackReservedSize from the ELF.
							if ((settings.StackVerifier?.VerifyStackBounds ?? false) && settings.StackVerifier.Mode != StackVerifierMode.Programmatic)
							{
								if (settings.StackVerifier.Mode == StackVerifierMode.ExplicitBaseAndSize || settings.StackVerifier.Mode == StackVerifierMode.ExplicitSize)
									stackSize = settings.StackVerifier.ExplicitSizeLimit;
								else
									stackSize = this.stackReservedSize;

								// The base comes from settings only in ExplicitBaseAndSize mode.
								// Otherwise the address of stackTopSymbol is tried, then
								// __StackLimit; if both fail, setup ends with a fatal error and
								// skips the clock and flag steps below.
								if (settings.StackVerifier.Mode == StackVerifierMode.ExplicitBaseAndSize)
									stackBaseAddress = settings.StackVerifier.ExplicitStackBase;
								else if (!GDBController.GDBWorkaroundDatabase.ParseAddr(gdbController.EvaluateExpression("&" + stackTopSymbol, -1, -1, true), out stackBaseAddress)
									&& !GDBController.GDBWorkaroundDatabase.ParseAddr(gdbController.EvaluateExpression("&__StackLimit", -1, -1, true), out stackBaseAddress))
								{
									host?.ReportError("Failed to obtain the address of " + stackTopSymbol + ". Please set the stack base for dynamic analysis explicitly.", true);
									return;
								}

								// A zero size leaves the target limit unwritten, and the error is
								// reported only when no RTOS profile is in use.
								if (stackSize == 0)
								{
									if (rtosProfile == null)
										host?.ReportError("The current program does not reserve any memory for stack.\nPlease check the Embedded Frameworks page of your project properties.\nIf this is not supported by your BSP, you can specify the stack size explicitly in Dynamic Analysis Settings.", true);
								}
								else
								{
									// The limit is base minus size: base 0x20010000 and size
									// 0x2000 give 0x2000E000. The same values are kept for
									// building the overflow message.
									session.ExecuteCommand(string.Format("-gdb-set DravidorStackVerifier::StackLimit = 0x{0:x}", stackBaseAddress - stackSize));
									this.stackBase = stackBaseAddress;
									this.stackLimit = stackBaseAddress - stackSize;
								}
							}

							ulong baseFreq;
							// The clock frequency is announced only when SystemCoreClock parses as
							// a number.
							if (GDBController.GDBWorkaroundDatabase.ParseAddr(gdbController.EvaluateExpression("SystemCoreClock", -1, -1, true), out baseFreq))
								ClockFrequencyChanged?.Invoke(unchecked((long)baseFreq));

							// Overhead measurement also enables the instrumented-and-reporting
							// reference function by its index in the SetSymbols array.
							// FindFunction returns null before SetSymbols, which leads to the
							// non-fatal error below.
							if ((settings.RealTimeWatch?.SupportFunctionInstrumentation ?? false) && settings.RealTimeWatch.MeasureOverhead)
							{
								session.ExecuteCommand("-gdb-set measureOverhead = 1");
								var f = FindFunction(FunctionNames.InstrumentedAndReportingFunctionName);
								if (f == null)
									host?.ReportError("Could not locate " + FunctionNames.InstrumentedAndReportingFunctionName + ". Instrumentation overhead measurement will be inaccurate.", false);
								else
									SetFunctionFlag(f.Index, true);
							}

							// Parse results are not checked here; the users of these addresses
							// treat 0 as not found.
							GDBController.GDBWorkaroundDatabase.ParseAddr(gdbController.EvaluateExpression("&DravidorInstrumentingProfiler::Chronometer::ApplicationClockBase", -1, -1, true), out applicationClockAddress);
							GDBController.GDBWorkaroundDatabase.ParseAddr(gdbController.EvaluateExpression("&DravidorInstrumentingProfiler::Chronometer::ProfilerTimeOverhead", -1, -1, true), out profilerOverheadAddress);
							GDBController.GDBWorkaroundDatabase.ParseAddr(gdbController.EvaluateExpression("&g_InstrumentingProfilerRTOSFlags", -1, -1, true), out rtosFlagsAddress);
							GDBController.GDBWorkaroundDatabase.ParseAddr(gdbController.EvaluateExpression("&g_StopOnRealTimeReportingBufferOverflow", -1, -1, true), out stopOnOverflowAddress);

							// Values chosen before start-up are pushed now, because the setters
							// cannot write them while the addresses are still unknown.
							if (stopOnOverflow)
								gdbController.SetGdbVariableInt("g_StopOnRealTimeReportingBufferOverflow", 1);
							if (rtosFlags != 0)
								session.SetGdbVariable("g_InstrumentingProfilerRTOSFlags", rtosFlags.ToString());
						}
						catch (System.Exception ex)
						{
							ReportError(ex.Message, false);
						}
					}
				}).Start();
			}
			return;
		}

		// A breakpoint tagged with StackOverflowMarker is the step-out breakpoint. The stop is
		// turned into a signal stop carrying the saved overflow message, and the stored breakpoint
		// reference is cleared.
		if (reason == GDBController.KnownStopReason.Breakpoint)
		{
			var marker = bpt as StackOverflowMarker;
			if (marker != null)
			{
				using (var q = operation.Begin(false))
				{
					q.GetStopInfo();
					stopEvent.StopReason = GDBController.KnownStopReason.SignalReceived;
					stopEvent.Message = marker.Message;
					stepOutBreakpoint = null;
				}

				return;
			}
		}

		var function = record?.Results?.GetValueText("frame.func");
		if (reason == GDBController.KnownStopReason.SignalReceived && (function == StackVerifierHookName || function == "DravidorStackVerifierAndTimeRecorderHook"))
		{
			// gdbLock is disposed by the worker, which may also release it earlier after resuming
			// the target.
			var gdbLock = operation.Begin(false);
			new System.Threading.Thread(() =>
			{
				using (gdbLock)
				{
					ulong stackPointerValue, stackLimitValue;
					// Reads $sp and the target's StackLimit in the stopped thread, and $r0 and $r1
					// as the hook's pc and required size; failed parses are not checked.
					GDBController.GDBWorkaroundDatabase.ParseAddr(gdbController.EvaluateExpressionInThread("$sp", thread, 0, true), out stackPointerValue);
					GDBController.GDBWorkaroundDatabase.ParseAddr(gdbController.EvaluateExpressionInThread("DravidorStackVerifier::StackLimit", thread, 0, true), out stackLimitValue);
					ulong pc, sizeRequired;
					GDBController.GDBWorkaroundDatabase.ParseAddr(gdbController.EvaluateExpressionInThread("$r0", thread, 0, true), out pc);
					GDBController.GDBWorkaroundDatabase.ParseAddr(gdbController.EvaluateExpressionInThread("$r1", thread, 0, true), out sizeRequired);
					string functionName;
					ulong functionBase;
					// A zero pc skips the symbol lookup. Unknown functions are named by address,
					// as in "function at 0x08001234", and known ones get "()" appended.
					if (pc == 0)
						functionName = null;
					else
						functionName = gdbController.GetSymbolName(pc, out functionBase);
					if (functionName == null)
						functionName = string.Format("function at 0x{0:x8}", pc);
					else
						functionName = functionName + "()";

					ulong stackBase;
					// stackBase is used only while the target's limit still equals the one written
					// at start-up; otherwise it is 0 and the message shows the raw limit instead.
					if (stackLimitValue == this.stackLimit)
						stackBase = this.stackBase;
					else
						stackBase = 0;
					int stackFree = (int)(stackBase - stackLimitValue);
					int stackSize = (int)(stackBase - stackPointerValue);

					string stackAmountMessage = null;
					string stackLimitMessage;
					// Example: base 0x20010000, limit 0x2000E000 (stackFree 8192), sp 0x2000E100
					// (stackSize 7936) and 512 required. Since 7936 + 512 > 8192, the message
					// reports the limit exceeded by 256 bytes.
					if (stackBase != 0 && stackSize + (int)sizeRequired > stackFree)
					{
						stackLimitMessage = string.Format("Used stack size: {0} bytes.\nConfigured stack size limit: {1} bytes.", stackSize, stackFree);
						stackAmountMessage = string.Format("Limit exceeded by {0} bytes.", stackSize + (int)sizeRequired - stackFree);
					}
					else
					{
						stackLimitMessage = string.Format("Configured stack limit: 0x{0:x8}.", stackLimitValue);
						// Here the excess is limit minus sp plus the required size, computed in
						// ulong.
						stackAmountMessage = string.Format("Limit exceeded by {0} bytes.", stackLimitValue - stackPointerValue + sizeRequired);
					}


					string message = "Stack overflow detected.\n";
					if (stackBase != 0)
						message += string.Format("Stack base: 0x{0:x8}.\n", stackBase);

					message += string.Format("Stack pointer: 0x{0:x8}.\n{1}\nStack size required by {2}: {3} bytes.", stackPointerValue, stackLimitMessage, functionName, sizeRequired);
					if (stackAmountMessage != null)
						message += "\n" + stackAmountMessage;

					bool stayStopped = false;
					// With auto step-out, a breakpoint is placed at the hook's pc (low bit cleared
					// on ARM), tagged with the message, and the target is resumed so it stops
					// there instead. Any exception falls back to stopping in the hook.
					if (pc != 0)
					{
						if (settings.StackVerifier?.AutoStepOutOfHook ?? false)
						{
							try
							{
								if (IsArm)
									pc &= ~1UL;

								var breakpoint = gdbController.Options.CreateBreakpointAtAddress(pc, true, false);

								if (breakpoint.HasLocations)
								{
									breakpoint.UserData = new StackOverflowMarker() { Message = message };

									if (this.stepOutBreakpoint != null)
										gdbController.Options.DeleteBreakpoint(this.stepOutBreakpoint);
									this.stepOutBreakpoint = breakpoint;
									stayStopped = true;
								}
								else
									gdbController.Options.DeleteBreakpoint(breakpoint);
							}
							catch
							{ }
						}
					}
					// After resuming, the stop message is not set here; the overflow is reported
					// when the step-out breakpoint is hit.
					if (stayStopped)
					{
						gdbController.ResumeContinue(out _);
						gdbLock.Release();
					}
					else
						stopEvent.Message = message;
				}
			}).Start();
			return;
		}

		// This stop only gains an explanatory message; the program stops here when StopOnOverflow
		// enabled it.
		if(reason == GDBController.KnownStopReason.SignalReceived && function == "ReportRealTimeAnalysisBufferOverflow")
		{
			using (var gdbLock = operation.Begin(false))
			{
				gdbLock.GetStopInfo().Message = "Real-time analysis has generated enough data to fill the transfer buffer.\nYou have selected to stop when this happens.\nYou can examine the captured data in the Real-time Watch window";
			}
		}
	}

	public void ReportError(string message, bool isFatal = false)
	{
		host?.ReportError(message, isFatal);
	}

	public event ValueCallback<long> ClockFrequencyChanged;

	/// <summary>
	/// Reads two 8-byte counters from live target memory and decodes them with BitConverter in host
	/// byte order. Throws before Attach, or when start-up did not resolve either address.
	/// </summary>
	public TimeCounters GetTimeCounters()
	{
		if (memory == null)
			throw new System.Exception("Live memory engine not set");
		if (applicationClockAddress == 0 || profilerOverheadAddress == 0)
			throw new System.Exception("Could not locate time reporting variables");

		return new TimeCounters()
		{
			ApplicationClock = BitConverter.ToInt64(memory.Read(applicationClockAddress, 8, false), 0),
			ProfilerOverhead = BitConverter.ToInt64(memory.Read(profilerOverheadAddress, 8, false), 0)
		};
	}

	/// <summary>
	/// Returns false to leave a function uninstrumented. On true, id holds its stack size capped at
	/// 65535 (70000 gives 65535), 0 when no size is known, or null for the two overhead reference
	/// functions.
	/// </summary>
	public bool TryGetInstrumentationFlag(SymbolEntry candidate, out ushort? id)
	{
		id = null;
		if (disableEntryPoints)
			return false;
		if (candidate.Name == FunctionNames.InstrumentedFunctionName || candidate.Name == FunctionNames.InstrumentedAndReportingFunctionName)
			return true;
		if (candidate.Name == FunctionNames.NonInstrumentedFunctionName)
			return false;

		NonInstrumentableFunctionCollection nonInstrumentableSymbols = this.nonInstrumentableFunctions;
		if (!nonInstrumentableSymbols.IsFunctionInstrumentable(candidate.Name, functionFilter))
			return false;
		// The name lookup, which may retry with a demangled name, is tried first; then the
		// symbol's debug-info source location is tried.
		int sizeLimit;
		if (functionLocations.TryGetByName(candidate.Name, demangler, out sizeLimit))
			id = (ushort)Math.Min(ushort.MaxValue, sizeLimit);
		else
		{
			SourceLocation2 location;
			if (this.symbolResolver != null && this.symbolResolver.TryFind(candidate, out location, true) && functionLocations.TryGetFromLocation(location, out sizeLimit))
				id = (ushort)Math.Min(ushort.MaxValue, sizeLimit);
			else
				id = 0;
		}
		return true;
	}

	public void ReportWarning(string message)
	{
		host?.ReportWarning(message);
	}

	/// <summary>
	/// Replaces the function list and allocates a fresh, all-clear bitmap of ceil(n/32) words, so
	/// 33 symbols give 2. Passing null clears the list but keeps the old bitmap.
	/// </summary>
	public void SetSymbols(SymbolEntry[] symbols)
	{
		functions = symbols;
		if (symbols != null)
			functionFlags = new FlagEntry[(symbols.Length + 31) / 32];
	}

	/// <summary>
	/// Linear search returning the first match; its index is the bit number SetFunctionFlag
	/// expects.
	/// </summary>
	public FunctionLocation FindFunction(string name)
	{
		if (functions == null)
			return null;
		for (int i = 0; i < this.functions.Length; i++)
			if (this.functions[i].Name == name)
				return new FunctionLocation() { Index = i, Symbol = this.functions[i] };
		return null;
	}

	public IEnumerable<string> GetFunctionNames()
	{
		return functions?.Select(n => n.Name);
	}

	/// <summary>
	/// The local flag word changes before the memory check, so it is kept even when this throws.
	/// Before start-up the address is 0 and the value is written later by OnBeforeStop; afterwards
	/// it is written at once.
	/// </summary>
	public void SetFeatureEnabled(AnalysisFeature feature, bool enabled)
	{
		if(enabled)
			rtosFlags |= feature.ActiveFeatureFlag;
		else
			rtosFlags &= ~feature.ActiveFeatureFlag;

		if (memory == null)
			throw new System.Exception("Live memory engine not set to RTOS analyzer");
		if (rtosFlagsAddress == 0)
			return;
		memory.Write(rtosFlagsAddress, BitConverter.GetBytes(rtosFlags));
	}

	public bool HasSymbols { get { return this.functions != null; } }

	public bool SupportsRTOSAnalysis
	{
		get
		{
			return this.settings.RealTimeWatch?.SupportRTOSAnalysis ?? false;
		}
	}

	/// <summary>
	/// The setter writes a 4-byte 1 or 0 only once the address is known; earlier values are applied
	/// at start-up.
	/// </summary>
	public bool StopOnOverflow
	{
		get
		{
			return this.stopOnOverflow;
		}
		set
		{
			if (value == this.stopOnOverflow)
				return;
			this.stopOnOverflow = value;
			if (stopOnOverflowAddress != 0)
				memory.Write(stopOnOverflowAddress, BitConverter.GetBytes(value ? 1 : 0));
		}
	}

	/// <summary>
	/// Example: index 37 maps to word 37&gt;&gt;5 = 1 and bit 37&amp;31 = 5 (mask 0x20). The word
	/// is marked dirty even if the bit does not change, and nothing reaches the target until
	/// FlushFunctionFlags.
	/// </summary>
	public void SetFunctionFlag(int functionIndex, bool instrumented)
	{
		if (functionFlags == null)
			throw new System.Exception("Function flag table not initialized");
		int blockIdx = functionIndex >> 5;
		if (blockIdx >= functionFlags.Length)
			throw new System.Exception(string.Format("Unexpected function index {0} for a flag table of {1} entries", functionIndex, functionFlags.Length));
		uint bitMask = 1U << (functionIndex & 0x1F);
		this.functionFlags[blockIdx].IsDirty = true;
		if (instrumented)
			this.functionFlags[blockIdx].Flags |= bitMask;
		else
			this.functionFlags[blockIdx].Flags &= ~bitMask;
	}

	/// <summary>
	/// Writes each dirty word as 4 bytes at word index times 4 from the table base, then clears its
	/// dirty mark. Does nothing before the session starts. A read-back mismatch on the first write
	/// is logged, not thrown.
	/// </summary>
	public void FlushFunctionFlags(DebuggerSession gdb)
	{
		if (!IsRunning || functionFlags == null)
			return;
		for (int i = 0; i < this.functionFlags.Length; i++)
		{
			if (functionFlags[i].IsDirty)
			{
				gdb.WriteMemory(Target.b + (uint)(i * 4), BitConverter.GetBytes(this.functionFlags[i].Flags), 4);
				if (!flagWriteVerified)
				{
					flagWriteVerified = true;
					try
					{
						uint actualValue;
						if (BitConverter.ToUInt32(gdb.ReadTrimmedMemory(Target.b + (uint)(i * 4), 4, out actualValue), 0) != this.functionFlags[i].Flags)
							throw new System.Exception(string.Format("Failed to update hooked function table at address 0x{0:x8}. Please try setting end-of-FLASH and end-of-RAM manually via Dynamic Analysis settings.", Target.b));
					}
					catch (System.Exception exc)
					{
						gdb.LogError(exc.Message);
					}
				}
				this.functionFlags[i].IsDirty = false;
			}
		}
	}

	/// <summary>
	/// When stack bounds are verified, the limit is set to 0 here; the real limit is written when
	/// the initialization breakpoint is hit.
	/// </summary>
	public void ConfigureStackVerifier(DebuggerSession gdb)
	{
		gdb.ExecuteCommand("-gdb-set g_SuppressInstrumentingProfiler=1");
		if (settings.StackVerifier?.VerifyStackBounds ?? false)
			gdb.ExecuteCommand("-gdb-set DravidorStackVerifier::StackLimit = 0");
	}

	public event Action<string> MessageLogged;

	public void Write(string text)
	{
		host?.Write(text);
	}

	/// <summary>
	/// Breakpoint UserData tag holding the overflow message to show when the step-out breakpoint is
	/// hit.
	/// </summary>
	private class StackOverflowMarker
	{
		public string Message;
	}

	/// <summary>
	/// Index is the position in the SetSymbols array and the bit number for SetFunctionFlag.
	/// </summary>
	public class FunctionLocation
	{
		public int Index;
		public SymbolEntry Symbol;
	}

	public struct TimeCounters
	{
		public long ApplicationClock;
		public long ProfilerOverhead;
	}

	/// <summary>
	/// Symbol names of the overhead-measurement reference functions, compared with ELF symbol names
	/// as they appear there.
	/// </summary>
	private static class FunctionNames
	{
		public const string NonInstrumentedFunctionName = "_ZN28OverheadMeasurementFunctions15NonInstrumentedEv";
		public const string InstrumentedFunctionName = "_ZN28OverheadMeasurementFunctions12InstrumentedEv";
		public const string InstrumentedAndReportingFunctionName = "_ZN28OverheadMeasurementFunctions24InstrumentedAndReportingEv";
	}

	private struct FlagEntry
	{
		public uint Flags;
		public bool IsDirty;
	}
}
