/// <summary>
/// Copying of word blocks for the multi-word integer routines (MultiWordInteger, WordArithmetic).
/// </summary>
internal static class WordBlocks
{
	/// <summary>Copies count words from source to destination; the blocks may overlap.</summary>
	public static unsafe void Copy(uint* source, uint* destination, uint count)
	{
		if (destination < source)
		{
			for (uint i = 0; i < count; i++)
				destination[i] = source[i];
		}
		else
		{
			for (long i = (long)count - 1; i >= 0; i--)
				destination[i] = source[i];
		}
	}
}
