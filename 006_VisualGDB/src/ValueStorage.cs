/// <summary>
/// How a traced value is stored in a trace record (IDebugValueInfo.Owner): as a scalar of a
/// fixed size, or as a raw block of memory of a given length (a string view of an array, a
/// pointee whose size is not known yet). Values that are stored only through their children
/// have none.
/// </summary>
public abstract class ValueStorage
{
	/// <summary>The number of bytes stored for the value; -1 when it is known only at capture time.</summary>
	public abstract int Size { get; }

	/// <summary>True when every record holds the same number of bytes for the value.</summary>
	public bool IsFixedSize => Size >= 0;

	/// <summary>
	/// A scalar read whole from the target: an integer, a float, a pointer or an enum.
	/// </summary>
	public class FixedSizeVariableType : ValueStorage
	{
		readonly int _Size;

		public FixedSizeVariableType(int size)
		{
			_Size = size;
		}

		public override int Size => _Size;

		public override string ToString() => "scalar[" + _Size + "]";
	}

	/// <summary>
	/// A block of raw bytes copied from the target; a length of -1 marks a block whose length is
	/// found when the value is captured (e.g. a zero-terminated string behind a pointer).
	/// </summary>
	public class RawBlock : ValueStorage
	{
		readonly int _Length;

		public RawBlock(int length)
		{
			_Length = length;
		}

		public override int Size => _Length;

		public override string ToString() => _Length < 0 ? "block[variable]" : "block[" + _Length + "]";
	}
}
