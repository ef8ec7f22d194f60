/*
 * Decodes raw sample chunks received from the target and queues them for a background thread. That
 * thread serializes the samples and pipes them to an external unwinding process. Unwound address
 * lists come back through that process's StackReceived event and are merged into two call trees:
 * one with a line node under each function, one with functions only. Write is the producer and
 * ProcessorSessionThread the consumer; they share m_RecordsToProcess under its lock and signal
 * through the semaphore. The worker starts on the first decoded batch, and the unwinder is started
 * again whenever it is missing or has stopped. Attach must run first so the pause address is known
 * and the target can be configured at its init breakpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using LanlaLix;
using LanlaLix.Logic;

//This file contains the core logic for the embedded profiler.

/// <summary>
/// Controller for the sampling profiler.
/// </summary>
public class SamplingProfiler : IProfilerHost, IBufferWriter, IDisposable
{
	Thread m_ProcessThread;
	/// <summary>
	/// The flat builder gets line nodes and the hierarchical one does not. Both are locked during
	/// updates and during Reset.
	/// </summary>
	readonly CallTreeProfile m_FlatStatisticsBuilder, m_HierTreeBuilder;
	DateTime m_ProfilingStart, m_AnalysisStart;
	long m_SamplingCount, m_ReceivedPayloadSize;
	readonly string m_ObjectFilePath;
	bool m_ShuttingDown;
	UnwinderEngine m_UnwindingDecoder;
	DateTime LastControllerStatusUpdate;
	ulong m_DroppedPacketRatioAddress;
	readonly EmbeddedProfilingSettings.SamplingSettings m_Settings;
	bool m_PauseSampling;
	IMemoryAccessor m_MemoryAccessor;
	ulong m_PauseSamplingAddress;
	readonly AddressInfoStore m_Database = new AddressInfoStore();
	RawSampleDecoder m_RecordDecoder = new RawSampleDecoder();
	/// <summary>
	/// Released once per batch and once on Dispose. The worker drains the whole queue on each wake,
	/// so a later wake may find nothing queued and send an empty buffer.
	/// </summary>
	readonly Semaphore m_RecordsAvailable = new Semaphore(0, int.MaxValue);
	readonly List<SampleRecord> m_RecordsToProcess = new List<SampleRecord>();

	public SamplingProfiler(string progObjPath, EmbeddedProfilingSettings.SamplingSettings settings)
	{
		m_FlatStatisticsBuilder = new CallTreeProfile(m_Database);
		m_HierTreeBuilder = new CallTreeProfile(m_Database);
		m_ObjectFilePath = progObjPath;
		m_Settings = settings;
	}


	/// <summary>
	/// Setting the flag and releasing the semaphore wakes the worker so it leaves its loop. The
	/// decoder is swapped out atomically, so only one of Dispose or the worker disposes it.
	/// </summary>
	public void Dispose()
	{
		m_ShuttingDown = true;
		m_RecordsAvailable.Release();
		var decoder = Interlocked.Exchange(ref m_UnwindingDecoder, null);
		if (decoder != null)
		{
			try
			{
				decoder.Dispose();
			}
			catch { }
		}

		if (m_ProcessThread?.Join(500) == false)
			m_ProcessThread.Abort();
	}

	public LayoutInfo GetStatistics()
	{
		// The +1 keeps the rate division from dividing by zero. For example, 2000 samples over 999
		// ms gives 1000 ms and a Width of 2000 samples per second. Height is the average number of
		// payload bytes per sample, X is the time since the last chunk, and Y is the queue
		// backlog.
		var timeSpan = m_AnalysisStart - m_ProfilingStart;
		int ms = (int)timeSpan.TotalMilliseconds + 1;

		lock (m_RecordsToProcess)
			return new LayoutInfo
			{
				Height = m_SamplingCount == 0 ? 0 : (int)(m_ReceivedPayloadSize / m_SamplingCount),
				X = (int)(DateTime.Now - m_AnalysisStart).TotalMilliseconds,
				Width = (int)(m_SamplingCount * 1000L / ms),
				Size = m_ReceivedPayloadSize,
				Offset = m_SamplingCount,
				Y = m_RecordsToProcess.Count
			};
	}

	public event LogHandler Log;

	/// <summary>
	/// Creates the worker only once; later calls return at once.
	/// </summary>
	void EnsureUnwindingDecoderStarted()
	{
		if (m_ProcessThread != null)
			return;

		m_ProcessThread = new Thread(ProcessorSessionThread);
		m_ProcessThread.Start();
	}

	/// <summary>
	/// Builds a 40-byte entry: the ASCII name at offset 0, the register number as a 32-bit int at
	/// 16, and the widths as 32-bit ints from 20. That leaves room for five widths.
	/// </summary>
	byte[] PrepareRegisterList(string regName, int dwarfRegNumber, params int[] knownWidths)
	{
		byte[] hdr = new byte[40];
		Encoding.ASCII.GetBytes(regName).CopyTo(hdr, 0);
		BitConverter.GetBytes(dwarfRegNumber).CopyTo(hdr, 16);
		for (int i = 0; i < knownWidths.Length; i++)
			BitConverter.GetBytes(knownWidths[i]).CopyTo(hdr, 16 + 4 + i * 4);
		return hdr;
	}

	/// <summary>
	/// Message sent once after each engine start: one 0 byte, the entry count 4 as an int, then
	/// four 40-byte entries, 165 bytes in all.
	/// </summary>
	byte[] GetRegisterList()
	{
		List<byte> rs = new List<byte>();
		rs.Add(0);
		rs.AddRange(BitConverter.GetBytes(4));
		rs.AddRange(PrepareRegisterList("pc", 4,   15, 15,  0, 15));
		rs.AddRange(PrepareRegisterList("lr", 4,   14, 14,  3, 14));
		rs.AddRange(PrepareRegisterList("sp", 4,   13, 13,  1, 13));
		rs.AddRange(PrepareRegisterList("r7", 4,    7,  7, -1,  7));
		return rs.ToArray();
	}

	/// <summary>
	/// Each wake drains the queue into one byte buffer under the lock, makes sure an engine is
	/// running, and sends the buffer. Errors are logged and the loop goes on; if the engine cannot
	/// start, the loop waits for the next signal.
	/// </summary>
	void ProcessorSessionThread()
	{
		try
		{
			while (!m_ShuttingDown)
			{
				m_RecordsAvailable.WaitOne();
				try
				{
					List<byte> registerInfo = new List<byte>();

					lock (m_RecordsToProcess)
					{
						foreach (var record in m_RecordsToProcess)
							record.Serialize(registerInfo);
						m_RecordsToProcess.Clear();
					}

					if (m_UnwindingDecoder == null || !m_UnwindingDecoder.IsRunning)
					{
						UnwinderEngine decoder = null;
						try
						{
							// Any stopped engine is swapped out and disposed before a new one is
							// created.
							decoder = Interlocked.Exchange(ref m_UnwindingDecoder, null);
							decoder?.Dispose();
							ReportMessage("Starting unwinding engine...");
							decoder = new UnwinderEngine(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "lldb-mi.exe"), m_ObjectFilePath, m_Database);
							decoder.Log += ReportMessage;
							decoder.StackReceived += ProcessSampledTraces;
							decoder.Start(5000);
							decoder.Send(GetRegisterList());
							m_UnwindingDecoder = decoder;
							// Clearing the local stops the finally block from disposing the engine
							// just published. On failure, the finally block disposes the partly
							// started engine.
							decoder = null;
						}
						catch(Exception ex)
						{
							ReportMessage("Cannot start unwinding engine: " + ex.Message, false);
							continue;
						}
						finally
						{
							decoder?.Dispose();
						}
					}
					m_UnwindingDecoder?.Send(registerInfo.ToArray());
				}
				catch (Exception ex)
				{
					ReportMessage(ex.Message, true);
				}
			}
		}
		catch (Exception ex)
		{
			ReportMessage(ex.Message, true);
		}
		finally
		{
			try
			{
				Interlocked.Exchange (ref m_UnwindingDecoder, null)?.Dispose();
			}
			catch{ }
		}
	}

	private void ReportMessage(string message, bool isError = false)
	{
		Log?.Invoke(message, isError);
	}

	/// <summary>
	/// Walks the addresses from last to first, so the last address is the root and the first is the
	/// leaf. Children are keyed by function name, so different addresses in one function merge into
	/// one node. CallCount counts every sample passing through a node, and Depth counts only the
	/// samples where the node is the leaf. For example, addresses [a in A, b in B] give root → B →
	/// A, both counts +1 and A.Depth +1.
	/// </summary>
	private static void ReportSamplePath(AddressInfoStore database, CallTreeProfile builder, ulong[] symbols, bool includeLineNumbers)
	{
		if (symbols == null) return;

		builder.RootSampleCount++;

		lock (builder)
		{
			var current = builder.RootNode;
			for (int i = symbols.Length - 1; i >= 0; i--)
			{
				var sa = database.ResolveAddress(symbols[i]);

				if (!current.Children.TryGetValue(sa.FunctionName, out var newTree))
				{
					newTree = new CallTreeNode { Address = symbols[i] };
					current.Children[sa.FunctionName] = newTree;
				}

				newTree.CallCount++;
				if (i == 0)
					newTree.Depth += 1;

				current = newTree;

				if (includeLineNumbers)
				{
					string child;
					if (!string.IsNullOrEmpty(sa.SourceFile))
						child = sa.SourceFile + "|" + sa.LineNumber;
					else
						child = "(no source location)";

					if (!current.Children.TryGetValue(child, out newTree))
					{
						newTree = new CallTreeNode { Address = symbols[i], NodeType = CallTreeNodeType.Line };
						current.Children[child] = newTree;
					}

					newTree.CallCount++;
					if (i == 0)
						newTree.Depth += 1;
					current = newTree;
				}
			}
		}
	}

	/// <summary>
	/// The channel check sits outside the try, so a wrong channel throws to the caller; later
	/// errors are only logged. All records decoded from one chunk form one batch with a single
	/// semaphore release.
	/// </summary>
	public void Write(int channel, byte[] buf, int ofs, int count)
	{
		if (channel != 65)
			throw new Exception("Unexpected profiling stream type for sampling profiler: " + channel);

		try
		{
			if (m_DroppedPacketRatioAddress != 0)
			{
				if ((DateTime.Now - LastControllerStatusUpdate).TotalMilliseconds > 500)
					LastControllerStatusUpdate = DateTime.Now;
			}

			// The start time is set on the first chunk after construction or Reset;
			// m_AnalysisStart holds the time of the latest chunk.
			if (m_ProfilingStart == DateTime.MinValue)
				m_ProfilingStart = DateTime.Now;

			m_AnalysisStart = DateTime.Now;
			m_ReceivedPayloadSize += count;

			var records = new List<SampleRecord>();
			m_RecordDecoder.ProcessIncomingChunk(buf, ofs, count);
			SampleRecord record;
			while (m_RecordDecoder.TryGetNextRecord(out record))
			{
				records.Add(record);
				m_SamplingCount++;
			}

			if (records.Count > 0)
			{
				EnsureUnwindingDecoderStarted();
				lock (m_RecordsToProcess)
					m_RecordsToProcess.AddRange(records);
				m_RecordsAvailable.Release();
			}

			// Disposing a stopped engine here leaves the field null, so the worker starts a fresh
			// engine on its next batch.
			if (m_UnwindingDecoder?.IsRunning == false)
				Interlocked.Exchange (ref m_UnwindingDecoder, null)?.Dispose();
		}
		catch (Exception ex)
		{
			ReportMessage(ex.Message, true);
		}
	}

	public CallTreeData GetTable(bool exclusive, bool haltProgram)
	{
		if (!exclusive)
			return m_HierTreeBuilder;
		else
			return m_FlatStatisticsBuilder;
	}

	/// <summary>
	/// Writes one byte to the target's pause variable before updating the local flag. Throws until
	/// Attach has supplied a memory accessor.
	/// </summary>
	public bool Paused { get => m_PauseSampling; set
		{
			if (m_MemoryAccessor == null)
				throw new Exception("Live memory accessor not available");

			m_MemoryAccessor.Write(m_PauseSamplingAddress, new byte[] { (byte)(value ? 1 : 0) });
			m_PauseSampling = value;
		}
	}

	public bool CanRecord { get => false; }

	/// <summary>
	/// Attach resolves the target variable addresses and requires a breakpoint with locations on
	/// the init function. That breakpoint carries this instance so OnBeforeStop can recognise its
	/// own stop by the payload.
	/// </summary>
	public void Attach(DebuggerSession session, IMemoryAccessor memoryAccessor)
	{
		if (session == null)
			throw new Exception("Cannot start profiling with no GDB session");

		m_MemoryAccessor = memoryAccessor;
		GDBController.GDBWorkaroundDatabase.ParseAddr(session.EvaluateExpression("&g_PauseSamplingProfiler", -1, -1, true), out m_PauseSamplingAddress);
		GDBController.GDBWorkaroundDatabase.ParseAddr(session.EvaluateExpression("&g_SamplingProfilerDroppedPacketRatio", -1, -1, true), out m_DroppedPacketRatioAddress);
		if (session.Options.TryCreateBreakpoint("InitializeSamplingProfiler", out _, false) is DebuggerSession.BreakpointManager.Breakpoint2 breakpoint && breakpoint.HasLocations)
			breakpoint.UserData = this;
		else
			throw new Exception("The debugged program does not contain the sampling profiler framework");

		session.BeforeStop += OnBeforeStop;
	}

	/// <summary>
	/// Configuration runs on a new thread, which holds the frame scope until it is done and
	/// swallows errors. A SamplingRate of 0 means auto: both the rate and the auto-rate are set to
	/// 1000.
	/// </summary>
	void OnBeforeStop(GdbSession session, StopEvent stopEvent)
	{
		if (stopEvent.StopReason != GDBController.KnownStopReason.Breakpoint || stopEvent.Payload != this) return;

		var scope = stopEvent.Frame.Begin(true);

		new Thread(() =>
		{
			using (scope)
			{
				try
				{
					session.SetGdbVariableInt("g_EnableSamplingProfiler", 1);
					if (!m_Settings.StartImmediately)
					{
						session.SetGdbVariableInt("g_PauseSamplingProfiler", 1);
						m_PauseSampling = true;
					}
					else
						m_PauseSampling = false;

					if (m_Settings.SamplingRate != 0)
						session.SetGdbVariableInt("g_SamplingProfilerRate", m_Settings.SamplingRate);
					else
					{
						const int defaultRate = 1000;
						session.SetGdbVariableInt("g_SamplingProfilerRate", defaultRate);
						session.SetGdbVariableInt("g_SamplingProfilerAutoRate", defaultRate);
					}
				}
				catch
				{
				}
			}
		}).Start();
	}

	/// <summary>
	/// Takes the same builder locks as ReportSamplePath. Clearing the start time makes the next
	/// Write start timing afresh.
	/// </summary>
	public void Reset()
	{
		lock (m_FlatStatisticsBuilder)
			m_FlatStatisticsBuilder.Reset();
		lock (m_HierTreeBuilder)
			m_HierTreeBuilder.Reset();
		m_SamplingCount = 0;
		m_ProfilingStart = DateTime.MinValue;
		m_AnalysisStart = DateTime.MinValue;
		m_ReceivedPayloadSize = 0;
	}

	public void SaveReport(string fileName, string text)
	{
		var dir = Path.GetDirectoryName(fileName);
		if (!Directory.Exists(dir))
			Directory.CreateDirectory(dir);

		ProfilerReportFile.Write(fileName, text, m_Database, m_HierTreeBuilder, m_FlatStatisticsBuilder, false);
	}

	class ProfilerEventSink : ControllerBase
	{
		public void OnTextReceived(IConnection connection, ReceiveSource source, string text) { }

		public void OnPipeClosed(IConnection connection, int? code)
		{
			m_ExecutedSuccessfully.Set();
		}

		/// <summary>
		/// Returns true once OnPipeClosed has set the event, or false after ms.
		/// </summary>
		public bool Wait(int ms) => m_ExecutedSuccessfully.WaitOne(ms, false);
		readonly ManualResetEvent m_ExecutedSuccessfully = new ManualResetEvent(false);
	}

	public void GetDisabled(out bool success)
	{
		success = false;
	}

	public void Flush()
	{
	}

	/// <summary>
	/// Runs on the engine's reader thread; each stack feeds both trees.
	/// </summary>
	void ProcessSampledTraces(ulong[] frames)
	{
		ReportSamplePath(m_Database, m_FlatStatisticsBuilder, frames, true);
		ReportSamplePath(m_Database, m_HierTreeBuilder, frames, false);
	}

	internal struct SampleRecord
	{
		public ulong Timestamp;
		public ulong ProcessId;
		public ulong Flags;
		public ulong Duration;
		public FrameRecord[] Frames;

		/// <summary>
		/// For each frame it writes tag 1, the address and the size (17 bytes), then tag 2 and four
		/// 64-bit fields (33 bytes), in host byte order. For example, 2 frames give 34 + 33 = 67
		/// bytes.
		/// </summary>
		internal void Serialize(List<byte> output)
		{
			if (Frames != null)
			{
				foreach (var frame in Frames)
				{
					output.Add(1);
					output.AddRange(BitConverter.GetBytes(frame.Address));
					output.AddRange(BitConverter.GetBytes(frame.Size));
				}
			}

			output.Add(2);
			output.AddRange(BitConverter.GetBytes(Timestamp));
			output.AddRange(BitConverter.GetBytes(Duration));
			output.AddRange(BitConverter.GetBytes(ProcessId));
			output.AddRange(BitConverter.GetBytes(Flags));
		}

		public struct FrameRecord
		{
			public ulong Address;
			public ulong Size;
		}
	}

	private enum ProfilerState
	{
		Idle,
		Running,
		Paused,
		Stopped,
	}
}
