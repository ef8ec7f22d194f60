/// <summary>
/// The header of a browser index data table, as the native index reports it with the table's
/// counts; the managed side only passes it on.
/// </summary>
public struct IndexHeader
{
}
