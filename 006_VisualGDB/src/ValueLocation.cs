using VisualGDBExtensibility.LiveWatch;

/// <summary>
/// Where a traced value is read from, relative to the value of its parent node in the capture
/// schema (IDebugValueInfo.Value): a member at a byte offset (MemberAtOffset), a bitfield member (Bitfield), a fixed
/// run of array elements (FixedRun), a run whose length is read from another traced value at capture
/// time (CountedRun), or the memory a pointer points to (Pointee). The tracepoint's capture program is built by
/// walking these from the traced variable down.
/// </summary>
public abstract class ValueLocation
{
	/// <summary>A member (or array element) at a fixed byte offset from the parent's start.</summary>
	public class MemberAtOffset : ValueLocation
	{
		public readonly int Offset;

		public MemberAtOffset(int offset)
		{
			Offset = offset;
		}

		public override string ToString() => "+" + Offset;
	}

	/// <summary>A bitfield member: the bytes at Offset, narrowed to the bits Info gives.</summary>
	public class Bitfield : ValueLocation
	{
		public readonly int Offset;
		public readonly BitfieldMemberInfo Info;

		public Bitfield(int offset, BitfieldMemberInfo info)
		{
			Offset = offset;
			Info = info;
		}

		public override string ToString() => "+" + Offset + " (bitfield)";
	}

	/// <summary>Count elements of Stride bytes each, all traced with the same settings.</summary>
	public class FixedRun : ValueLocation
	{
		public readonly int Stride;
		public readonly int Count;

		public FixedRun(int stride, int count)
		{
			Stride = stride;
			Count = count;
		}

		/// <summary>The number of bytes the run takes.</summary>
		public int TotalSize => Stride * Count;

		public override string ToString() => "[" + Count + "] x " + Stride;
	}

	/// <summary>
	/// Elements of Stride bytes behind a pointer, as many as the value captured into register
	/// CountRegister times Multiplier, but no more than MaxCount.
	/// </summary>
	public class CountedRun : ValueLocation
	{
		public readonly int Stride;
		public readonly int CountRegister;
		public readonly int Multiplier;
		public readonly int MaxCount;

		public CountedRun(int stride, int countRegister, int multiplier, int maxCount)
		{
			Stride = stride;
			CountRegister = countRegister;
			Multiplier = multiplier;
			MaxCount = maxCount;
		}

		/// <summary>The number of elements to read for a captured count value.</summary>
		public int GetCount(long capturedCount)
		{
			long count = capturedCount * Multiplier;
			if (count < 0)
				return 0;
			return count > MaxCount ? MaxCount : (int)count;
		}

		public override string ToString() => "[r" + CountRegister + " x " + Multiplier + ", max " + MaxCount + "] x " + Stride;
	}

	/// <summary>The memory the parent pointer points to.</summary>
	public class Pointee : ValueLocation
	{
		public override string ToString() => "*";
	}
}
