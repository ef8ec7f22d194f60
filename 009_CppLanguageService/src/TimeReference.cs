using System;

/// <summary>
/// The moment the symbol cache counts file timestamps from (SymbolContainerInfo.Timestamp, whole
/// seconds since then), so that they fit an int for decades.
/// </summary>
internal static class TimeReference
{
	public static readonly DateTime Epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Local);
}
