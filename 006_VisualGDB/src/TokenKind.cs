/// <summary>
/// Unknown is 0 and is therefore what an uninitialized TokenKind holds.
/// </summary>
public enum TokenKind
{
    Unknown = 0,
    Identifier = 1,
    Keyword = 2,
    Number = 3,
    String = 4,
    Comment = 5,
    Operator = 6,
    Punctuation = 7,
    Whitespace = 8,
    Newline = 9,
    Literal = 10,
    Error = 11,
    EndOfInput = 12,
    Invalid = 13,
    /// <summary>Plain text outside any token of the language (the editor's text token).</summary>
    Text = 14,
    /// <summary>A comment that runs to the end of its line.</summary>
    LineComment = 15,
}
