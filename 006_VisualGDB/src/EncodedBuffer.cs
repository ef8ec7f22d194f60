using System;

/// <summary>
/// A block of text still in its encoded form (the bytes an encoding converter decodes).
/// </summary>
public class EncodedBuffer
{
	public readonly byte[] Bytes;

	public EncodedBuffer(byte[] bytes)
	{
		Bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
	}

	public int Length => Bytes.Length;

	public byte this[int index] => Bytes[index];
}
