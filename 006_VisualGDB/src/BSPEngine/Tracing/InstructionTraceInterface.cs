/*
 * Declares the low-level tracing contracts. A target, described by TraceTargetParameters, provides
 * an allocator whose program areas receive compiled trace bytes through SetContents. It creates
 * tracepoints from a resolved location, flags, a compiled program and a client, and the client
 * then receives each packet as an array of data fragments. Tracing is started with a progress
 * reporter whose AbortRequested flag can be polled, and errors arrive through the TraceError
 * event.
 */
using MeldeTia;
using System;
using System.Diagnostics;

namespace BSPEngine.Tracing
{
	public interface ILowLevelTraceTarget : IDisposable
	{
		TraceTargetParameters Parameters { get; }
		LowLevelTraceTargetCapabilities Capabilities { get; }
		void StartTracing(ITraceProgressReporter progress);
		void StopTracing();

		ITraceProgramAllocator Allocator { get; }
		ILowLevelTracepoint CreateTracepoint(ResolvedTracepointLocation loc, LowLevelTracepointFlags flags, ICompiledTraceProgram traceProgram, ILowLevelTracepointClient client);
		long RawBytesReceived { get; }
		event EventHandler<LowLevelTraceErrorEventArgs> TraceError;
		string FormatStatistics(StatisticsReportingLevel level);
	}

	public enum StatisticsReportingLevel
	{
		Summary,
		Debug,
	}

	public interface ILowLevelTracepoint
	{
		bool IsEnabled { get; set; }
		void Delete();
		ILowLevelTracepoint Replace(ICompiledTraceProgram newTraceProgram, ILowLevelTracepointClient newClient);
	}

	[Flags]
	public enum LowLevelTraceTargetCapabilities
	{
		None = 0,
		AvailableWhileStopped = 1,
	}

	[Flags]
	public enum LowLevelTracepointFlags
	{
		None = 0,
		CreateEnabled = 1,
	}

	public interface ILowLevelTracepointClient
	{
		void TracePacketReceived(DataFragment[] fragments);
	}

	public interface ITraceProgramAllocator
	{
		ITraceProgramArea AllocateTraceProgram(int size);
	}

	public interface ITraceProgramArea : IDisposable
	{
		ulong Address { get; }
		int Size { get; }
		void SetContents(byte[] contents);
	}

	public interface ICompiledTraceProgram
	{
		uint TracedArgumentCount { get; }
		uint TraceRegisterCount { get; }
		byte[] Data { get; }
		UInt64 BaseAddress { get; }
	}

	public interface ITraceProgressReporter
	{
		/// <summary>
		/// progress is a nullable double defaulting to null, so a report may carry text alone.
		/// </summary>
		void ReportProgress(string text, double? progress = null);
		bool AbortRequested { get; }
	}

}
