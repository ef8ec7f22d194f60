using System;
using System.Runtime.InteropServices;

/// <summary>
/// The configuration block shared with a test host process (the mapping named after its process
/// ID, see HostHelpers.CreateTestHostMapping): the package writes the test executable's path into
/// it, and clears it when it detaches. Size is the size of the block; Write writes bytes into it.
/// </summary>
internal class ProcessHostChannel : IDisposable
{
	private SharedMemoryBlock _Block;

	public ProcessHostChannel(SharedMemoryBlock block)
	{
		_Block = block ?? throw new ArgumentNullException(nameof(block));
	}

	/// <summary>The size of the shared block in bytes (0 once the channel is closed).</summary>
	public int Size => _Block?.Size ?? 0;

	/// <summary>
	/// Writes count bytes of data, starting at data[start], at offset in the block; a negative count
	/// writes the rest of data. Data that does not fit in the block throws.
	/// </summary>
	public void Write(int offset, byte[] data, int start, int count)
	{
		var block = _Block ?? throw new ObjectDisposedException(nameof(ProcessHostChannel));
		if (data == null)
			throw new ArgumentNullException(nameof(data));
		if (count < 0)
			count = data.Length - start;
		if (offset < 0 || start < 0 || start + count > data.Length || offset + count > block.Size)
			throw new ArgumentOutOfRangeException(nameof(count), "The data does not fit in the test host configuration block");
		if (count > 0)
			Marshal.Copy(data, start, block.PointerAt(offset), count);
	}

	public void Dispose()
	{
		_Block?.Dispose();
		_Block = null;
	}
}
