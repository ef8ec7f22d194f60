/// <summary>
/// The stream of one file being added to an indexed storage: its data is written through
/// ReadBlock, and disposing it closes the entry.
/// </summary>
public interface IEntryStream : IBlockStream
{
}
