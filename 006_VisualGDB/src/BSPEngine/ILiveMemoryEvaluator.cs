/*
 * Declares memory access contracts in layers: the base evaluator reads and writes bytes by address
 * and raises LineTransferred for each line, with a flag for the direction. ILiveMemoryEvaluator2
 * adds batched aligned requests that report one bool, and ILiveMemoryEvaluator3 creates low-level
 * tracers.
 */
using System;
using System.Windows.Forms;

namespace BSPEngine
{
	public struct RecentAddressDump
	{
		public ulong[] Addresses;
		public bool BranchesOnly;
	}

	public enum LiveMemoryIODirection
	{
		Invalid,
		Read,
		PartialRead,
		Write
	}

	public delegate void LiveMemoryLineHandler(string line, bool incoming);

	public interface ILiveMemoryEvaluator2 : ILiveMemoryEvaluator, IDisposable
	{
		bool RunMultipleIORequests(AlignedIORequest[] requests);
	}

	public interface ILiveMemoryEvaluator : IDisposable
	{
		void Start();
		event LiveMemoryLineHandler LineTransferred;
		int[] SupportedAccessSizes { get; }
		byte[] ReadMemory(ulong address, int size);
		/// <summary>
		/// The length bytes starting at offset within value are written, so a slice of a larger
		/// buffer can be passed.
		/// </summary>
		void WriteMemory(ulong address, byte[] value, int offset, int length);
		bool TryCauseBreak();
	}

	/// <summary>
	/// This interface does not inherit ILiveMemoryEvaluator, so an evaluator has to be tested for
	/// it separately.
	/// </summary>
	public interface ILiveMemoryEvaluator3
	{
		Tracing.ILowLevelTraceTarget CreateTracer(Tracing.TraceTargetParameters parameters);
	}
}
