/// <summary>
/// Compresses what is written to it (through ReadBlock, which takes a block of plain data) into
/// the stream it was opened on; disposing it flushes the compressed tail.
/// </summary>
public interface ICompressionEncoder : IBlockStream
{
}
