/// <summary>
/// Token types the statement parsers read from a C/C++ token stream.
/// </summary>
public static class TokenTypes
{
    /// <summary>
    /// One lexer token together with its text and the line it stands on. The default value marks
    /// the end of input or a missing token: its text is null and it has no line.
    /// </summary>
    public struct Token
    {
        // Text of the token
        public string e;
        // Lexer span: kind in f, start column in g
        public Lexer.JsonToken g;
        // Line holding the token; null for tokens without position data
        public Line h;
        // Whether a line break stands between this token and the one before it
        public bool NewLineBefore;

        public string Text => e;
        public Lexer.JsonToken Symbol => g;
        public Line Line => h;
        public Line PhysicalLine => h;

        /// <summary>
        /// False for the default value, which stands for a missing token.
        /// </summary>
        public bool IsAssigned => e != null;
    }

    public class Line
    {
        // Line number in the source
        public int Number;
    }
}
