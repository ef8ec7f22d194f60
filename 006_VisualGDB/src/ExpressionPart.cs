/*
 * Represents an expression by just its first and last tokens and provides the token-level parsing
 * that statements share. ParseUntil scans forward to an unbracketed stop token, tracking bracket
 * nesting on a stack and handing '= {' to BraceInitializer. When AccessLabelAllowed is set, it
 * also recognizes a label such as 'public:'. When the parser is tracing, it delegates to
 * ExpressionSequence.ParseSequence instead. ParseList repeats ParseUntil across separators and
 * reports the token that closed the list, and the base Format does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CppEngine.Statements;

/// <summary>
/// Describes a range of tokens forming an expression
/// </summary>
public class ExpressionPart
{
    public readonly TokenTypes.Token FirstToken;
    public readonly TokenTypes.Token LastToken;

    public ExpressionPart( TokenTypes.Token firstToken, TokenTypes.Token lastToken )
    {
        FirstToken = firstToken;
        LastToken = lastToken;
    }

    /// <summary>
    /// Return true if the token ends the expression
    /// </summary>
    protected static bool IsStopToken( TokenTypes.Token token, StopTokens stopTokens, bool afterAssignment )
    {
        if( token.m_Token == ";" && ( stopTokens & StopTokens.Semicolon ) != 0 )
            return true;
        if( token.m_Token == "," && ( stopTokens & StopTokens.Comma ) != 0 )
            return true;
        if( token.m_Token == "=" && ( stopTokens & StopTokens.Equals ) != 0 )
            return true;
        if( token.m_Token == ":" && ( stopTokens & StopTokens.Colon ) != 0 )
            return true;
        if( token.m_Token == "{" && ( stopTokens & StopTokens.OpenBrace ) != 0 )
            return true;
        // With UnnestedOpenBrace, a '{' after '=' does not end the expression. ParseSequence
        // supplies afterAssignment, while ParseUntil always passes false.
        if( token.m_Token == "{" && ( stopTokens & StopTokens.UnnestedOpenBrace ) != 0 && !afterAssignment )
            return true;
        // Closing brackets stop regardless of the flags, so the bracket that ends the enclosing
        // construct is left for the caller.
        if( token.m_Token == ")" || token.m_Token == "}" || token.m_Token == "]" )
            return true;
        return false;
    }

    /// <summary>
    /// Return true if there is no expression
    /// </summary>
    protected static bool IsEmpty( ExpressionPart expression )
    {
        return expression == null || expression is EmptyExpression;
    }

    /// <summary>
    /// Parse an expression up to one of the stop tokens
    /// </summary>
    public static ExpressionPart ParseUntil( StatementReader parser, StopTokens stopTokens )
    {
        // In tracing mode, ExpressionSequence builds a tree of nodes instead of a flat token
        // range.
        if( parser.IsTracing )
            return ExpressionSequence.ParseSequence( parser, stopTokens, DeclarationContext.Expression );

        // The stack holds opening bracket characters so that stop tokens nested inside brackets
        // are skipped. For 'f(a, b), c' with Comma, the first ',' is nested and only the second
        // one ends the expression.
        Stack<char> brackets = new Stack<char>();
        TokenTypes.Token first = parser.CurrentToken;
        TokenTypes.Token last;
        last = default( TokenTypes.Token );
        while( !parser.IsExhausted )
        {
            // last is the token consumed on the previous step, so seeing it again as the current
            // token means the parser made no progress.
            if( last.Equals( parser.CurrentToken ) )
                throw new Exception( "Expression parser detected an infinite loop" );

            TokenTypes.Token token = parser.CurrentToken;
            // A '{' right after '=' is parsed as a nested brace initializer, which moves the
            // parser past its '}'.
            if( token.m_Token == "{" && last.m_Token == "=" )
            {
                object initializer = BraceInitializer.ParseBraceInitializer( last, parser );
                if( initializer == null )
                    return null;
                if( initializer is ExpressionPart )
                    last = ( (ExpressionPart)initializer ).LastToken;
            }
            else
            {
                // A label is recognized only when it is the first token, is followed directly by
                // ':', and AccessLabelAllowed is set. The ':' is then consumed. protected, public
                // and private become a PairNode; any other identifier or keyword becomes a
                // GenericNode.
                if( last.Equals( first ) && token.m_Token == ":" )
                {
                    if( last.m_Info.Kind == Lexer.TokenKind.Identifier || last.m_Info.Kind == Lexer.TokenKind.Keyword )
                    {
                        if( ( stopTokens & StopTokens.AccessLabelAllowed ) != 0 )
                        {
                            parser.Advance();
                            string label = last.m_Token;
                            if( label == "protected" || label == "public" || label == "private" )
                                return new PairNode( first, token );
                            return new GenericNode( first, token );
                        }
                    }
                }

                // Stop tokens count only at nesting depth zero. The stop token stays current for
                // the caller, and the range ends at the last consumed token, which is still
                // default if the stop token came first.
                if( brackets.Count == 0 && IsStopToken( token, stopTokens, false ) )
                    return new ExpressionPart( first, last );

                if( token.m_Info.Kind == Lexer.TokenKind.Operator && token.m_Token.Length > 0 )
                {
                    char bracket = token.m_Token[ 0 ];
                    switch( bracket )
                    {
                        case '(':
                        case '[':
                        case '{':
                            brackets.Push( bracket );
                            break;
                        case ')':
                        case ']':
                        case '}':
                            // A closer whose popped opener does not match is passed to NoteToken,
                            // and scanning continues.
                            if( brackets.Count == 0 || brackets.Pop() != Lexer.GetOpeningBracket( bracket ) )
                                parser.NoteToken( token );
                            break;
                    }
                }

                last = parser.CurrentToken;
                parser.Advance();
            }
        }
        // Reaching the end of the input returns the tokens read so far instead of failing.
        return new ExpressionPart( first, last );
    }

    /// <summary>
    /// Parse a list of expressions divided by the separator, up to a closing bracket or an opening brace
    /// </summary>
    internal static void ParseList( StatementReader parser, string separator, StopTokens stopTokens, out ExpressionPart[] expressions, out TokenTypes.Token[] separators, out TokenTypes.Token closingToken )
    {
        List<ExpressionPart> parsed = new List<ExpressionPart>();
        // separatorList stays null until the first separator, so a one-expression header reports
        // null Separators.
        List<TokenTypes.Token> separatorList = null;
        closingToken = default( TokenTypes.Token );
        do
        {
            ExpressionPart expression = ParseUntil( parser, stopTokens );
            // A null from ParseUntil ends the list early, leaving closingToken as a default token.
            if( expression == null )
                break;

            parsed.Add( expression );
            // The list ends at ')' or '{', which is returned as closingToken and left as the
            // current token. Any other token must be the separator, or ParseList throws.
            if( parser.CurrentToken.m_Token == ")" || parser.CurrentToken.m_Token == "{" )
            {
                closingToken = parser.CurrentToken;
                break;
            }

            if( parser.CurrentToken.m_Token != separator )
                throw new ParseException( parser.CurrentToken, "Expected an opening bracket or a semicolon" );

            if( separatorList == null )
                separatorList = new List<TokenTypes.Token>();
            separatorList.Add( parser.CurrentToken );
        } while( parser.Advance() );

        if( separatorList != null )
            separators = separatorList.ToArray();
        else
            separators = null;
        expressions = parsed.ToArray();
    }

    public override string ToString()
    {
        // A single-token expression prints as its text; anything else falls back to the default
        // type-name output.
        if( FirstToken.Equals( LastToken ) && FirstToken.m_Token != null )
            return FirstToken.m_Token;
        return base.ToString();
    }

    /// <summary>
    /// Format this expression
    /// </summary>
    public virtual void Format( Statement2 statement, BracketNode bracket, StatementFormattingSettings settings, int indentLevel, IWatchEditor writer )
    {
    }

    /// <summary>
    /// Tokens that end an expression
    /// </summary>
    [Flags]
    public enum StopTokens : int
    {
        /// <summary>
        /// The values are powers of two so they can be combined; for example, Comma | Equals is 80.
        /// </summary>
        None = 0,
        Semicolon = 2,
        OpenBrace = 4,
        Colon = 8,
        Comma = 16,
        AccessLabelAllowed = 32,
        Equals = 64,
        UnnestedOpenBrace = 128,
    }
}
