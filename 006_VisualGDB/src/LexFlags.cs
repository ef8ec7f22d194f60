/// <summary>
/// The extra flags of a lexing request (IDebugStreamWriter.Copy, which tokenizes a file's text and
/// expands its macros over a range), as the 32-bit value the native side reads. This side names
/// no flag; callers pass the value the native API expects.
/// </summary>
public enum LexFlags : int
{
}
