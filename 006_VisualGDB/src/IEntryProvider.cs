/// <summary>
/// A tree node that stands for one entry of the project model; SourceEntry is that entry.
/// </summary>
internal interface IEntryProvider<_EntryType>
{
	_EntryType SourceEntry { get; }
}
