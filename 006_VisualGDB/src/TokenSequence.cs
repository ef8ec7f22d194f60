/*
 * Groups a run of consecutive tokens into one statement without parsing them further. Parse takes
 * the current token, then appends each following token whose symbol type is Lexer.TokenKind.Done2.
 * It stops at the first token of another type, which stays the reader's current token, or at the
 * end of input.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CppEngine.Statements;

public class TokenSequence : Statement2
{
    public TokenSequence(List<TokenTypes.Token> tokens)
    {
        this.tokens = tokens;
    }

    public override TokenTypes.Token StartToken { 
        get { return tokens.First(); } 
    }
    public override TokenTypes.Token EndToken { get { return tokens.Last(); } }

    public override IEnumerable<Statement2> GetChildren()
    {
        return new Statement2[0];
    }

    public static TokenSequence Parse(StatementReader p)
    {
        // The first token is taken without a type check, so a parsed sequence always holds at
        // least one token.
        List<TokenTypes.Token> tokens = new List<TokenTypes.Token>() { p.CurrentToken };

        while (true)
        {
            p.Advance();
            if (p.IsExhausted || p.CurrentToken.Symbol.Type != Lexer.TokenKind.Done2)
                break;
            tokens.Add(p.CurrentToken);
        }

        return new TokenSequence(tokens);
    }

    /// <summary>
    /// The sequence counts as attached when its first token has no line break before it.
    /// </summary>
    protected override bool IsAttached { get { return !tokens.First().NewLineBefore; } }

    public override void Format(StatementFormattingSettings s, int indentation, IWatchEditor w)
    {
        base.Format(s, indentation, w);
    }

    private List<TokenTypes.Token> tokens;
}
