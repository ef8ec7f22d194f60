/*
 * Rebuilds call stacks from a bit stream that arrives in chunks through Feed. Each record says how
 * many frames of the previous stack to keep and how many new frames follow. New frame addresses
 * are stored as offsets from the last decoded address. All reads for one record run inside a
 * transaction on the bit reader, so a record cut off mid-stream is rolled back and read again once
 * more bytes arrive.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Reconstructor of backtraces received over the wire
/// </summary>
class InstrumentedStackReader
{
	/// <summary>
	/// Base for the next frame's offset. It only moves forward after a whole record commits, so a
	/// rolled-back record decodes again from the same base.
	/// </summary>
	ulong m_PreviousDecoded;
	readonly TransactionalBitReader m_CircularBuf = new TransactionalBitReader();
	/// <summary>
	/// Stack used by records without a thread ID. It is filed under thread 0 when the first thread
	/// ID appears, so it is not lost.
	/// </summary>
	List<StackFrame2> m_CurrentStack = new List<StackFrame2>();
	Dictionary<uint, List<StackFrame2>> m_StacksByThreadID = new Dictionary<uint, List<StackFrame2>>();

	public void Feed(byte[] buf, int ofs, int count) => m_CircularBuf.Append(buf, ofs, count);

	/// <summary>
	/// Advances baseAddress in place and returns a frame at the new address. For example, base
	/// 0x1000 with offset 0x20 gives a frame at 0x1020, and the base becomes 0x1020. Returns null
	/// if not enough bits are buffered.
	/// </summary>
	StackFrame2 DecodeNext(ref ulong baseAddress)
	{
		if (!m_CircularBuf.TryReadFlaggedValue(out var ofsFromPrevious, out var isFunctionStart))
			return null;

		baseAddress += (ulong)ofsFromPrevious;
		return new StackFrame2 {Address = baseAddress, Inlined = isFunctionStart};
	}

	/// <summary>
	/// Returns false without consuming input when the buffered data ends before the record does, so
	/// the caller can Feed more and retry. ret is the live stack list kept between calls.
	/// </summary>
	public bool TryReadStack(out List<StackFrame2> ret, bool reverse)
	{
		m_CircularBuf.BeginTransaction();
		bool res = false;
		uint cycleCount = 0;
		var newStack = new List<StackFrame2>();
		// Decodes into a local copy so a failed read leaves m_PreviousDecoded untouched.
		ulong tmpDecoded = m_PreviousDecoded;
		var stack = m_CurrentStack;
		int currentSize32, nextSize32;
		uint unwindingResult;

		try
		{
			ret = null;
			if (!m_CircularBuf.TryReadPair(out currentSize32, out nextSize32))
				return false;

			//A size of 0x7fff signals that a thread ID follows, then the actual sizes.
			if (currentSize32 == 32767)
			{
				if (!m_CircularBuf.TryReadUnsigned(out uint threadID))
					return false;

				if (!m_CircularBuf.TryReadPair(out currentSize32, out nextSize32))
					return false;

				if (!m_StacksByThreadID.TryGetValue(threadID, out stack))
				{
					if (m_StacksByThreadID.Count == 0)
						m_StacksByThreadID[0] = m_CurrentStack;

					stack = m_StacksByThreadID[threadID] = new List<StackFrame2>();
				}
			}

			if ((currentSize32 < 0) || (nextSize32 < 0))
				throw new Exception(String.Format("Received invalid instrumented frame count ({0}/{1})", currentSize32,
				                                  nextSize32));

			// currentSize32 is the number of old frames to keep. For example, with 5 stored
			// frames, keep 3 and add 2 new gives 5 frames: the first 3 old ones followed by the 2
			// new ones.
			if (currentSize32 > stack.Count)
				throw new Exception(
					string.Format("Instrumented stack stream corrupt: " +
					              "too many reported frames ({0}/{1})", currentSize32, stack.Count));

			for (int i = 0; i < nextSize32; i++)
			{
				var t = DecodeNext(ref tmpDecoded);
				if (t == null)
					return false;

				newStack.Add(t);
			}

			// Only the new frames are reversed; the kept prefix keeps its order.
			if (reverse)
				newStack.Reverse();

			// The counter follows only when the flag is set; otherwise cycleCount stays 0.
			if (!m_CircularBuf.TryReadUIntWithFlag(out unwindingResult, out var hasHit))
				return false;
			if (hasHit && !m_CircularBuf.TryReadUnsigned(out cycleCount))
				return false;

			res = true;
		}
		finally
		{
			// The thread's stack becomes current only when the record commits.
			if (res)
				m_CurrentStack = stack;
			m_CircularBuf.EndTransaction(res);
		}
		
		if (currentSize32 < stack.Count)
			stack.RemoveRange(currentSize32, stack.Count - currentSize32); //discard the trailing part of the stack

		stack.AddRange(newStack);
		if (stack.Count == 0)
			throw new Exception(String.Format("Instrumented stack stream corrupt: no frames found"));

		var lastFrame = stack[stack.Count - 1];
		lastFrame.Flags = cycleCount;
		lastFrame.Length = unwindingResult;

		// A last frame kept from an earlier record is already resolved. This check stops its
		// values from being added to its parent a second time.
		if (!lastFrame.IsResolved && stack.Count > 1)
		{
			var prev = stack[stack.Count - 2];
			prev.CumulativeLength += unwindingResult;

			if (lastFrame.Inlined)
				prev.Extra += lastFrame.Length;
			else
				prev.Extra += lastFrame.Extra;
		}

		lastFrame.IsResolved = true;
		ret = stack;
		m_PreviousDecoded = tmpDecoded;
		return true;
	}

	/// <summary>
	/// Inlined comes from the flag read with each address offset.
	/// </summary>
	public class StackFrame2
	{
		public ulong Address;
		public bool IsResolved;
		public bool Inlined;
		public uint Length;
		public uint Flags;
		public uint Extra;
		public ulong CumulativeLength;
	}
}
