/// <summary>
/// The action word of a SuggestionRecord (bytes 20-23 of the native record), kept as the raw
/// 32-bit value the analyzer writes. Only None (no action) is named on this side; readers only
/// store and compare it.
/// </summary>
public enum CvModifiers : int
{
	None = 0,
}
