using System;

/// <summary>
/// Thrown by the C/C++ statement parsers when a token they require is not where it must be. The
/// message names the line and column of the offending token when it has position data.
/// </summary>
public class ParseException : Exception
{
    public readonly TokenTypes.Token Token;

    public ParseException(TokenTypes.Token token, string message)
        : base(token.h != null ? string.Format("{0}, line {1}, col {2}", message, token.h.Number + 1, token.g.g + 1) : message)
    {
        Token = token;
    }
}
