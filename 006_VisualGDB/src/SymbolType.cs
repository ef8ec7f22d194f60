/// <summary>
/// Symbol kind filter for test discovery. The concrete kinds are the ELF symbol types stored in
/// SymbolEntry.Kind; Any lies outside their 0..15 range and matches every symbol.
/// </summary>
public enum SymbolType
{
	Any = -1,
}
