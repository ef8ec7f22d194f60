/*
 * Instruments an executable with entry and exit hooks when it is constructed, then reads profiler
 * variables from the debugged target and folds the stack records it receives into two call trees.
 * In the first tree interrupt handler frames stay nested where they occurred; in the second they
 * are moved to the root and their time is taken out of their callers. The expected order is
 * constructor, then Attach, then Write calls. Before Attach sets the memory accessor, Paused and
 * the overhead read do nothing and GetDisabled throws. Both trees are locked while they are
 * updated or reset.
 */
using GDBController;
using LanlaLix;
using LanlaLix.Logic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

public class InstrumentingProfiler : InstrumentedBinary, IProfilerHost, IBufferWriter, IDisposable, InstrumentationEngine.IAnalysisHost, InstrumentationEngine.IInstrumentationSink, IWriter
{
	/// <summary>
	/// Supplies the symbol filter and the ReportingThreshold that is written into the target when
	/// the init breakpoint is hit.
	/// </summary>
	private readonly LanlaLix.EmbeddedProfilingSettings.InstrumentationSettings _settings;

	/// <summary>
	/// Every frame is nested under its caller here, while _bypass restarts interrupt handler frames
	/// at the root.
	/// </summary>
	private CallTreeProfile _all;
	private CallTreeProfile _bypass;
	private SymbolTable2 m_readerApp;
	/// <summary>
	/// Feature flags are OR'd together from the RTOS requirements and written to
	/// g_InstrumentingProfilerRTOSFlags at the init breakpoint, but only when the result is
	/// non-zero.
	/// </summary>
	private uint m_profilingFeatureFlags;
	/// <summary>
	/// Byte count, stack count and wall-clock span of the received data, reported by GetStatistics.
	/// </summary>
	private long _received;
	private long _framesStored;
	private DateTime _firstTime;
	private DateTime _lastTime;
	private IMemoryAccessor _memoryAccessProvider;
	/// <summary>
	/// Holds the current Paused state.
	/// </summary>
	private bool m_nextCallInstruction;
	private InstrumentationEngine.IStopListener _listener;
	/// <summary>
	/// These target addresses are filled in by Attach, and every reader treats zero as unresolved.
	/// </summary>
	private ulong m_applicationClockBaseAddress;
	private ulong m_profilerTimeOverheadEstimateAddress;
	private ulong m_functionFoldingThreshold;
	private ulong m_suppressingProfilerAddress;
	/// <summary>
	/// Set when the overhead variable is 4 bytes wide; otherwise the counters are read as 8 bytes.
	/// </summary>
	private bool m_32bitMonitoring;
	private InstrumentedStackReader m_deserializer = new InstrumentedStackReader();

	public InstrumentingProfiler(string executable,
		LanlaLix.EmbeddedProfilingSettings.InstrumentationSettings settings,
		NonInstrumentableFunctionCollection nonInstrumentableFunctions,
		InstrumentationEngine.NonInstrumentableList parser,
		EmbeddedRTOSProfile rtosProfile,
		InstrumentationEngine.IInstrumentationSink messageReceiver)
		: base(executable, messageReceiver, nonInstrumentableFunctions, false, null)
	{
		_settings = settings;
		_symbolFilter = settings.ToSymbolFilter();

		// Stays null when no RTOS profile is given, so no redirections are requested.
		InstrumentationEngine.InstrumentationRequest hooks = null;
		if (rtosProfile != null)
		{
			hooks = new InstrumentationEngine.InstrumentationRequest { Redirections = new List<InstrumentationEngine.RedirectionRule>() };
			HashSet<string> requiredHooks = new HashSet<string>();

			var requirementsFromRTOS = rtosProfile.CallProfilingRequirements;
			if (requirementsFromRTOS.RequiredHooks != null)
			{
				foreach (var r in requirementsFromRTOS.RequiredHooks) requiredHooks.Add(r);
				m_profilingFeatureFlags |= requirementsFromRTOS.FeatureFlag;
			}

			// A hook is kept when it is marked Required or when the RTOS requirements list its
			// HookID.
			if (rtosProfile.AnalysisHooks != null)
				foreach (var hook in rtosProfile.AnalysisHooks.Where(h => h.Required || requiredHooks.Contains(h.HookID)))
					hooks.Redirections.Add(hook.ToRedirectionRule());

			if (rtosProfile.NonInstrumentedSymbols != null)
				_symbolFilter.Blacklist(rtosProfile.NonInstrumentedSymbols.Select(s => s.SymbolName));
		}

		// A return value of zero means that no function was instrumented, and construction fails.
		if (InstrumentationEngine.GenerateEntryExitFunctions(executable, InstrumentedPath, parser, InstrumentingProfilerHookName, hooks, this) == 0)
			throw new Exception("Could not instrument any functions. Please ensure that " + executable + " contains relocation records.");

		// Frame addresses are resolved against the instrumented output, which is also the binary
		// the trees share.
		m_readerApp = new SymbolTable2(InstrumentedPath, ReadOptions.Default);
		_all = new CallTreeProfile(m_readerApp);
		_bypass = new CallTreeProfile(m_readerApp);
	}

	/// <summary>
	/// Baselines captured by Reset; statistics and root times use the current value minus these.
	/// </summary>
	private ulong _initialUpdateCount;
	private ulong _finalUpdateCount;
	private ulong _overheadCount;
	private ulong _initialOverheadCount;

	public bool Paused
	{
		get { return m_nextCallInstruction; }
		set
		{
			if (_memoryAccessProvider == null) return;

			if (m_suppressingProfilerAddress == 0UL) return; //not connected yet

			// Skips the target write when the state does not change.
			if (value == m_nextCallInstruction) return;

			m_nextCallInstruction = value;
			// Only one byte, at offset 3 of the variable, is written: 0x80 when paused and 0
			// otherwise.
			_memoryAccessProvider.Write(m_suppressingProfilerAddress + 3UL, new byte[] { (m_nextCallInstruction ? (byte)0x80 : (byte)0) });
		}
	}

	public bool CanRecord
	{
		get { return true; }
	}

	public bool RequiresRestart
	{
		get { return false; }
	}

	public InstrumentationEngine.IStopListener Listener
	{
		get { return _listener; }
		set { _listener = value; }
	}

	/// <summary>
	/// Reads the current clock and overhead counters at the width chosen in Attach. Read failures
	/// are swallowed, so the previous values are kept.
	/// </summary>
	private void ObtainGlobalProfilerOverhead()
	{
		if (_memoryAccessProvider == null) return;
		if (m_applicationClockBaseAddress == 0UL || m_profilerTimeOverheadEstimateAddress == 0UL) return;

		try
		{
			if (m_32bitMonitoring)
			{
				_finalUpdateCount = System.BitConverter.ToUInt32(_memoryAccessProvider.Read(m_applicationClockBaseAddress, 4, false), 0);
				_overheadCount = System.BitConverter.ToUInt32(_memoryAccessProvider.Read(m_profilerTimeOverheadEstimateAddress, 4, false), 0);
			}
			else
			{
				_finalUpdateCount = System.BitConverter.ToUInt64(_memoryAccessProvider.Read(m_applicationClockBaseAddress, 8, false), 0);
				_overheadCount = System.BitConverter.ToUInt64(_memoryAccessProvider.Read(m_profilerTimeOverheadEstimateAddress, 8, false), 0);
			}
		}
		catch { }
	}

	private Exception _saveError = null;

	/// <summary>
	/// Only stream ids 'B' and 'E' are decoded. After the first decoding exception is stored, all
	/// later data is dropped.
	/// </summary>
	public void Write(int sid, byte[] buf, int offset, int count)
	{
		if (_saveError != null) return;

		if (sid == 'B' || sid == 'E')
		{
			if (_firstTime == DateTime.MinValue) _firstTime = DateTime.Now;
			_lastTime = DateTime.Now;
			_received += count;

			m_deserializer.Feed(buf, offset, count);
			try
			{
				bool recalculate = false;
				List<InstrumentedStackReader.StackFrame2> frames;
				// Drains every complete stack that is buffered so far; any partial data stays in
				// the reader for the next call.
				while (m_deserializer.TryReadStack(out frames, sid == 'E'))
				{
					_framesStored++;

					Accumulate(_all, frames, false);
					Accumulate(_bypass, frames, true);
					recalculate = true;
				}
				// The target counters are read once per batch of stacks rather than once per
				// stack.
				if (recalculate)
				{
					ObtainGlobalProfilerOverhead();

					// The root time is the clock delta since the last Reset; for example, a
					// baseline of 1000 and a current value of 251000 give 250000.
					lock (_all) _all.RootApplicationTime = (long)(_finalUpdateCount - _initialUpdateCount);
					lock (_bypass) _bypass.RootApplicationTime = (long)(_finalUpdateCount - _initialUpdateCount);
				}
			}
			catch (Exception x)
			{
				_saveError = x;
				host?.ReportError(x.Message, true);
			}
		}
	}

	private FunctionFilter _symbolFilter;

	private string FindFunctionName(ulong fn)
	{
		return m_readerApp.ResolveAddress(fn).FunctionName;
	}

	/// <summary>
	/// Walks the frames from index 0 to the last one, finding or creating a child at each step, and
	/// charges time only to the node of the last frame. For example, [main, foo, bar] yields
	/// main→foo→bar, where bar gets the self time and all three nodes get one more CallCount.
	/// </summary>
	private void Accumulate(CallTreeProfile acc, List<InstrumentedStackReader.StackFrame2> ar, bool bypassISR)
	{
		if (ar == null) return;
		acc.RootSampleCount++;

		lock (acc)
		{
			var node = acc.RootNode;
			var foundNodes = new List<CallTreeNode>(32);
			for (int i = 0; i < ar.Count; i++)
			{
				string fn = FindFunctionName(ar[i].Address);
				if (ar[i].Inlined) fn += " (ISR)";
				// In the bypass tree an interrupt handler frame restarts the walk at the root and
				// drops the nodes gathered so far, so only the handler and the frames below it are
				// counted as calls.
				if (bypassISR && ar[i].Inlined)
				{
					node = acc.RootNode;
					foundNodes.Clear(); //This effectively disconnects the ISR from the instrumentation tree, putting it on top.
				}

				CallTreeNode child;
				// Children are keyed by resolved name plus the " (ISR)" suffix, so the same
				// function reached as a handler and as a normal call gets separate nodes.
				if (!node.Children.TryGetValue(fn, out child))
					node.Children[fn] = child = new CallTreeNode { Address = ar[i].Address, NodeType = ar[i].Inlined ? CallTreeNodeType.InterruptHandler : CallTreeNodeType.Function };

				foundNodes.Add(child);
				if (i == ar.Count - 1)
				{
					// Depth grows only on the leaf node, so it counts the stacks that end here.
					child.Depth++;

					if (!bypassISR)
						child.SelfTime += (int)ar[i].Length;
					else
						child.SelfTime += (int)(ar[i].Length - ar[i].Extra); //bypassing the time spent in ISRs by everybody else - ISR abstraction

					// For example, Length 500, CumulativeLength 200 and Flags 50 add 250 to
					// TotalTime.
					child.TotalTime += (int)(ar[i].Length - ar[i].CumulativeLength - ar[i].Flags);

					// A non-zero Flags value is charged to a "[small functions]" pseudo child
					// instead.
					if (ar[i].Flags != 0)
					{
						string smallfn = "[small functions]";
						CallTreeNode smallchild;
						if (!child.Children.TryGetValue(smallfn, out smallchild))
							child.Children[smallfn] = smallchild = new CallTreeNode { Address = int.MaxValue - 2, NodeType = CallTreeNodeType.PseudoEntry };

						smallchild.TotalTime += (int)ar[i].Flags;
						smallchild.Depth++;
						smallchild.SelfTime += (int)ar[i].Flags;
						smallchild.CallCount++;
					}

					child.ChildTime += (int)ar[i].Extra;
				}

				node = child;
			}
			// Increments the call count once on every node kept on the path.
			foreach (var n in foundNodes) n.CallCount++;
		}
	}

	/// <summary>
	/// Packs the counters into LayoutInfo fields: average bytes per stack, milliseconds since the
	/// last data, stacks per second, totals, overhead fraction and a slowdown label. For example,
	/// an overhead delta of 50 and a clock delta of 200 give a Ratio of 0.2 and "1.2x" (1.25
	/// formatted to one decimal).
	/// </summary>
	public LayoutInfo GetStatistics()
	{
		TimeSpan lifespan = _lastTime - _firstTime;
		// Adding 1 keeps the rate division non-zero when the first and last times are equal.
		int millis = (int)lifespan.TotalMilliseconds + 1;
		ulong overheadDelta = _overheadCount - _initialOverheadCount, clockDelta = _finalUpdateCount - _initialUpdateCount;
		double slowdown = 0.0;
		string overhead = null;

		// With no clock progress the ratio stays at 0 and Name stays null.
		if (overheadDelta + clockDelta == 0 || clockDelta == 0)
		{
			slowdown = 0.0;
		}
		else
		{
			slowdown = (double)overheadDelta / (double)(overheadDelta + clockDelta);
			double factor = (double)(overheadDelta + clockDelta) / (double)clockDelta;
			overhead = string.Format("Instrumentation slowdown: {0:f1}x", factor);
		}

		LayoutInfo ret = new LayoutInfo();
		ret.Height = _framesStored == 0 ? 0 : (int)(_received / _framesStored);
		lifespan = DateTime.Now - _lastTime;
		ret.X = (int)lifespan.TotalMilliseconds;
		ret.Width = (int)(_framesStored * 1000) / millis;
		ret.Size = _received;
		ret.Offset = _framesStored;
		ret.Ratio = slowdown;
		ret.Name = overhead;
		return ret;
	}

	/// <summary>
	/// The throughput flag is ignored; syscalls selects the tree with handlers moved to the root.
	/// </summary>
	public CallTreeData GetTable(bool throughput, bool syscalls)
	{
		return syscalls ? _bypass : _all;
	}

	public void Attach(DebuggerSession gdb, IMemoryAccessor mem)
	{
		if (gdb == null) throw new Exception("Cannot start profiling with no GDB session");
		_memoryAccessProvider = mem;

		GDBWorkaroundDatabase.ParseAddr(gdb.EvaluateExpression("&DravidorInstrumentingProfiler::Chronometer::ApplicationClockBase", -1, -1, true), out m_applicationClockBaseAddress);
		GDBWorkaroundDatabase.ParseAddr(gdb.EvaluateExpression("&DravidorInstrumentingProfiler::Chronometer::ProfilerTimeOverhead", -1, -1, true), out m_profilerTimeOverheadEstimateAddress);
		GDBWorkaroundDatabase.ParseAddr(gdb.EvaluateExpression("&DravidorInstrumentingProfiler::FunctionFoldingThreshold", -1, -1, true), out m_functionFoldingThreshold);
		GDBWorkaroundDatabase.ParseAddr(gdb.EvaluateExpression("&g_SuppressInstrumentingProfiler", -1, -1, true), out m_suppressingProfilerAddress);

		ulong szofOverheadType;
		// Uses 32-bit reads only when the sizeof expression parses and equals 4.
		if (GDBWorkaroundDatabase.ParseAddr(gdb.EvaluateExpression("sizeof(DravidorInstrumentingProfiler::Chronometer::ProfilerTimeOverhead)", -1, -1, true), out szofOverheadType) && szofOverheadType == 4) m_32bitMonitoring = true;

		string err;
		// The init breakpoint is tagged with this instance, and OnBeforeStop acts on a breakpoint
		// stop only when its payload is this instance.
		var initFunction = gdb.Options.TryCreateBreakpoint("InitializeInstrumentingProfiler", out err, false);
		if (initFunction == null || !initFunction.HasLocations)
			throw new Exception("The debugged program does not contain the instrumenting profiler framework");
		initFunction.UserData = this;

		gdb.BeforeStop += new GdbStopHandler(OnBeforeStop);
	}

	void OnBeforeStop(GdbSession sender, StopEvent session)
	{
		if (session.StopReason == KnownStopReason.BreakpointHit && session.Payload == (object)this)
		{
			// The command scope is opened on the stop thread and handed to a worker thread, which
			// disposes it after setting the variables; errors there are swallowed.
			CommandScope scope = session.Frame.Begin(true);
			new Thread(() =>
			{
				using (scope)
				{
					try
					{
						// A zero threshold leaves the target's own value untouched.
						if (_settings.ReportingThreshold != 0UL) sender.SetGdbVariable("DravidorInstrumentingProfiler::FunctionFoldingThreshold", _settings.ReportingThreshold.ToString());
						if (m_profilingFeatureFlags != 0) sender.SetGdbVariable("g_InstrumentingProfilerRTOSFlags", m_profilingFeatureFlags.ToString());
					}
					catch { }
				}
			}).Start();
		} else if (session.StopReason == KnownStopReason.SignalReceived)
		{
			// Only signal stops inside the profiler's RaiseError function are translated into a
			// readable reason.
			var errorMethod = session.Origin?.Results?.GetValueText("frame.func");
			if (errorMethod == "DravidorInstrumentingProfiler::RaiseError")
			{
				CommandScope scope = session.Frame.Begin(false);
				new Thread(() =>
				{
					using (scope)
					{
						var frame = scope.GetStopRecord();
						if (frame != null)
						{
							// errorCode is evaluated in the stopped thread and parsed as an
							// integer code.
							var ec = (sender as DebuggerSession).EvaluateExpressionInThread("(int)errorCode", session.Thread, 0, true);
							ulong ecc; GDBWorkaroundDatabase.ParseAddr(ec, out ecc);
							var arg = (sender as DebuggerSession).EvaluateExpressionInThread("pArg", session.Thread, 0, true);
							ulong argval; GDBWorkaroundDatabase.ParseAddr(arg, out argval);

							// Codes that are not listed below leave the stop reason unchanged.
							var type = (InternalErrorCode)(int)ecc;
							switch (type)
							{
								case InternalErrorCode.FrameOverflow:
									frame.Reason = "Internal profiler error: Frame buffer overflow. Please increase the frame buffer size.";
									break;
								case InternalErrorCode.StackMismatch:
									frame.Reason = "Internal profiler error: Stack pointer on function exit is not the same as during function entry.\nIf you are using an RTOS like FreeRTOS, ensure you have enabled the RTOS profiler driver.";
									break;
								case InternalErrorCode.UnrecordedReturn:
									frame.Reason = "Internal profiler error: Return from a function that was not recorded properly.\nPlease check your code for memory corruption.";
									break;
								case InternalErrorCode.ScratchOverflow:
									frame.Reason = "Internal profiler error: Scratch buffer overflow. Please increase the scratch buffer size.";
									break;
								case InternalErrorCode.CommunicationFailure:
									frame.Reason = "Internal profiler error: Profiler cannot communicate with the client. Please check your debug interface.";
									break;
							}
						}
					}
				}).Start();
			}
		}
	}

	/// <summary>
	/// Clears both trees and makes the current counter values the new baselines, so later deltas
	/// start at zero; the byte and stack totals are kept.
	/// </summary>
	public void Reset()
	{
		lock (_all) _all.Reset();
		lock (_bypass) _bypass.Reset();
		_initialUpdateCount = _finalUpdateCount;
		_initialOverheadCount = _overheadCount;
	}

	public void SaveReport(string dir, string screenshot)
	{
		// dir is treated as a file path, and the folder that contains it is created.
		string dirCreate = Path.GetDirectoryName(dir);
		if (!Directory.Exists(dirCreate)) Directory.CreateDirectory(dirCreate);

		// Address information is gathered only from the _all tree, and both trees are saved.
		AddressInfoStore.StoreBuilder chng = new AddressInfoStore.StoreBuilder(m_readerApp);
		chng.AddNode(_all.RootNode);
		ProfilerReportFile.Save(dir, screenshot, chng.Build(), _all, _bypass, true);
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// Reads the 32-bit folding threshold from the target and writes back the value edited in the
	/// dialog. The trees are reset because earlier data used the old threshold. changed is true
	/// only when the user confirms.
	/// </summary>
	public void GetDisabled(out bool changed)
	{
		changed = false;
		if (_memoryAccessProvider == null) throw new Exception("Memory accessor not available");
		if (m_functionFoldingThreshold == 0UL) throw new Exception("Cannot locate the address of the function folding threshold variable");

		FoldingThresholdDialog edit = new FoldingThresholdDialog();

		edit.thresholdCycles = BitConverter.ToUInt32(_memoryAccessProvider.Read(m_functionFoldingThreshold, 4, false), 0);
		using (edit)
		{
			if (edit.ShowModal() == System.Windows.Forms.DialogResult.OK)
			{
				_memoryAccessProvider.Write(m_functionFoldingThreshold, BitConverter.GetBytes((uint)edit.thresholdCycles));
				Reset();
				changed = true;
			}
		}
	}


	/// <summary>
	/// wvar is always null, and the decision depends on the function name and the symbol filter.
	/// </summary>
	public bool IsFunctionInstrumentable(SymbolEntry func, out ushort? wvar)
	{
		wvar = null;
		return nonInstrumentableFunctions.IsFunctionInstrumentable(func.Name, _symbolFilter);
	}

	#region Interface IInstrumentationSink

	public void LogError(string msg, bool isFatal)
	{
		host?.ReportError(msg, isFatal);
	}

	public void LogInfo(string msg)
	{
		host?.Write(msg);
	}

	// The engine's sink calls under the names the sink interface gives them.
	void InstrumentationEngine.IInstrumentationSink.ReportError(string message, bool isFatal) => LogError(message, isFatal);
	void InstrumentationEngine.IInstrumentationSink.ReportWarning(string message) => LogInfo(message);

	public void OnFunctionsChanged(SymbolEntry[] rec)
	{
	}

	public void Flush()
	{
	}

	public event Action<string> StatusMessage;

	/// <summary>
	/// Forwards text to StatusMessage subscribers, if any.
	/// </summary>
	public void Write(string msg)
	{
		StatusMessage?.Invoke(msg);
	}

	#endregion

	/// <summary>
	/// The numeric values match the errorCode integer read from the target in OnBeforeStop.
	/// </summary>
	private enum InternalErrorCode
	{
		None = 0,
		FrameOverflow = 1,
		StackMismatch = 2,
		UnrecordedReturn = 3,
		ScratchOverflow = 4,
		CommunicationFailure = 5,
	}
}
