/*
 * Base for statements made of a keyword, a parenthesized header and a body, such as if, for and
 * switch. ParseControlHeader reads '(' ... ')' into a ControlHeader holding the ';'-separated
 * expressions and the bracket tokens. Subclasses build the statement from that header plus the
 * parsed body. Format spaces the header's expressions, separators and parentheses, then passes the
 * body to the formatter that fits its type.
 */
using System.Collections.Generic;
using CppEngine.Statements;

public abstract class ControlStatement : Statement2
{
    /// <summary>
    /// Describes a statement such as 'if (cond) statement;'
    /// </summary>
    public readonly ControlHeader Header;
    public readonly Statement2 Body;

    /// <summary>
    /// Standard constructor.
    /// </summary>
    protected ControlStatement( ControlHeader parts, Statement2 contents, FlowKeyword[ ] expressions )
    {
        Header = parts;
        Body = contents;
        // m_Expressions is inherited and may be null, as IfBranch passes it.
        m_Expressions = expressions;
        if( m_Expressions != null )
            foreach( FlowKeyword express in m_Expressions )
                express.SetStatement( this );
    }

    /// <summary>
    /// Parse the area inside the brackets of the if
    /// </summary>
    protected static ControlHeader ParseControlHeader( StatementReader parser, TokenTypes.Token statementKeyword )
    {
        // The caller must already have advanced past the keyword, so the current token has to be
        // '('.
        if( parser.CurrentToken.m_Token != "(" )
            throw new ParseException( parser.CurrentToken, "Expected an opening bracket" );

        ControlHeader parsed;
        parsed = new ControlHeader();
        parsed.Keyword = statementKeyword;
        parsed.OpenParen = parser.CurrentToken;
        if( !parser.Advance() )
            throw new ParseException( parser, "Expected an opening bracket" );

        // Expressions are split on ';': 'for (i = 0; i < n; i++)' gives three, 'if (x)' gives one.
        // ParseList stops at ')' or '{' and records that token as CloseParen.
        ExpressionPart.ParseList( parser, ";", ExpressionPart.StopTokens.Semicolon, out parsed.Expressions, out parsed.Separators, out parsed.CloseParen );

        // A header ended by '{' instead of ')' is rejected here, even though ParseList accepted
        // it.
        if( parser.CurrentToken.m_Token != ")" )
            throw new ParseException( parser.CurrentToken, "Expected a closing bracket" );

        parser.Advance();
        return parsed;
    }

    /// <summary>
    /// First token of this statement
    /// </summary>
    public override TokenTypes.Token FirstToken
    {
        get
        {
            return Header.Keyword;
        }
    }

    /// <summary>
    /// Last token of this statement
    /// </summary>
    public override TokenTypes.Token LastToken
    {
        get
        {
            if( Body != null )
                return Body.LastToken;
            // A statement without a body reports a default token as its last token.
            return default( TokenTypes.Token );
        }
    }

    /// <summary>
    /// Return all sub statements
    /// </summary>
    public override IEnumerable<Statement2> GetChildren()
    {
        if( Body != null )
            yield return Body;
    }

    /// <summary>
    /// Format this statement
    /// </summary>
    public override void Format( StatementFormattingSettings settings, int indentLevel, IWatchEditor writer )
    {
        base.Format( settings, indentLevel, writer );

        // Format between markers
        if( Header.Expressions != null )
        {
            foreach( ExpressionPart expression in Header.Expressions )
                expression.Format( this, null, settings, indentLevel, writer );
        }
        if( Header.Separators != null )
        {
            for( int i = 0; i < Header.Separators.Length; i++ )
            {
                TokenTypes.Token separator = Header.Separators[ i ];
                // Separator i sits between Expressions[i] and Expressions[i+1]. A side counts as
                // present only if it is non-null and not an EmptyExpression.
                bool hasLeftExpression = Header.Expressions != null && i < Header.Expressions.Length && Header.Expressions[ i ] != null && Header.Expressions[ i ] is EmptyExpression == false;
                bool hasRightExpression = Header.Expressions != null && ( i + 1 ) < Header.Expressions.Length && Header.Expressions[ i + 1 ] != null && Header.Expressions[ i + 1 ] is EmptyExpression == false;

                // For example, in 'for (i = 0 ; ...' the ';' after 'i = 0' is pulled against it
                // when RemoveBeforeSemicolons is set.
                if( hasLeftExpression && separator.m_Token == ";" && separator.m_IsWhiteSpace == false )
                {
                    if( settings.Spacing.RemoveBeforeSemicolons )
                        writer.SetName( separator, "" );
                }

                if( hasRightExpression && separator.m_Token == ";" && settings.Spacing.AfterSemicolons )
                {
                    if( Header.Expressions[ i + 1 ].FirstToken.m_IsWhiteSpace == false )
                        writer.SetName( Header.Expressions[ i + 1 ].FirstToken, " " );
                }

                // This handles a separator whose left slot is empty, such as the second ';' in
                // 'for (;;)' when its slots parse as EmptyExpression. It gets no space when only
                // removal is on and one space when only AfterSemicolons is on; other setting
                // combinations leave it as it is.
                if( hasLeftExpression == false && i > 0 )
                {
                    if( settings.Spacing.RemoveBeforeSemicolons && settings.Spacing.AfterSemicolons == false && separator.m_IsWhiteSpace == false )
                        writer.SetName( separator, "" );
                    else if( settings.Spacing.RemoveBeforeSemicolons == false && settings.Spacing.AfterSemicolons && separator.m_IsWhiteSpace == false )
                        writer.SetName( separator, " " );
                }
            }
        }

        // Parenthesis spacing is applied only when the expression list and both parentheses exist.
        if( Header.IsComplete )
        {
            writer.SetName( Header.OpenParen, settings.Spacing.AfterControlBlockKeyword ? " " : "" );
            // The WithinControlBlock space after '(' is set through SetType, and the space before
            // ')' through SetName.
            writer.SetType( Header.OpenParen, settings.Spacing.WithinControlBlock ? " " : "" );
            writer.SetName( Header.CloseParen, settings.Spacing.WithinControlBlock ? " " : "" );
        }
        if( Body is BlockStatement )
        {
            // Switch blocks are indented according to the case settings
            bool topLevel = writer.Layout == StepKind3.Out;
            // Ordinary blocks indent their contents by 1 when IndentBlockContents is on, otherwise
            // 0.
            int indentBlockContents = settings.Indentation.IndentBlockContents ? 1 : 0;
            // A switch body takes its depth from the case settings. IndentCaseLabels and
            // IndentCaseContents both on give 2, both off give 0, and mixed gives 1. IndentBraces
            // adds one more, so both on plus IndentBraces gives 3.
            if( Header.Keyword.m_Token == "switch" )
            {
                if( settings.Indentation.IndentCaseContents == true && settings.Indentation.IndentCaseLabels == true )
                    indentBlockContents = 2;
                else if( settings.Indentation.IndentCaseContents == false && settings.Indentation.IndentCaseLabels == false )
                    indentBlockContents = 0;
                else
                    indentBlockContents = 1;
                if( settings.Indentation.IndentBraces == true )
                    indentBlockContents++;
            }

            ( Body as BlockStatement ).FormatStatements( settings, indentLevel, writer, topLevel ? settings.NewLines.NewControlBlocks : settings.NewLines.ControlBlocks, indentBlockContents );
        }
        else if( Body is LoopStatement )
        {
            ( Body as LoopStatement ).FormatBody( settings, indentLevel + 1, writer, true );
        }
        else if( Body != null )
        {
            // A body that is neither a block nor a loop, as in 'if (x) y;', is indented one level
            // deeper than the keyword, the same depth passed to a LoopStatement body above.
            Body.Format( settings, indentLevel + 1, writer );
        }
    }

    /// <summary>
    /// Describes the parenthesized part of a control statement, such as an if statement or for loop
    /// </summary>
    public struct ControlHeader
    {
        /// <summary>
        /// A header built by ElseBranch has null Expressions and default parentheses, so it reports
        /// incomplete.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                return Expressions != null && OpenParen.IsValid && CloseParen.IsValid;
            }
        }
        public TokenTypes.Token[] Separators;
        public TokenTypes.Token OpenParen;
        public TokenTypes.Token CloseParen;
        public TokenTypes.Token Keyword;
        public ExpressionPart[] Expressions;
    }
}
