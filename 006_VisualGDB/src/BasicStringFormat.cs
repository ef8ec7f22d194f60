/// <summary>
/// How a zero-terminated string in target memory is encoded: one, two or four bytes a character.
/// </summary>
public enum BasicStringFormat
{
    Utf8 = 0,
    Utf16 = 1,
    Utf32 = 2,
}
