/*
 * Represents an expression built from several formatting nodes, produced when the parser is
 * tracing. ParseSequence reads nodes through parser.ParseDeclaration until it reaches a stop token
 * or a disallowed operator. It joins runs of nodes through ExpressionChain.ChainBuilder and
 * completes a pending chain with a block when '{' follows. The result is an EmptyExpression, the
 * lone node, or a sequence, depending on how many parts were read. Format gives operators their
 * spacing with their position in the parts array and formats other parts directly.
 */
using System.Collections.Generic;
using System.Linq;
using CppEngine.Statements;

/// <summary>
/// Describes an expression made of several parts
/// </summary>
public class ExpressionSequence : ExpressionPart
{
    public readonly FormattingNode[] Parts;

    /// <summary>
    /// parts must contain at least one node, because the span is taken from its first and last
    /// entries; ParseSequence builds a sequence only for two or more.
    /// </summary>
    public ExpressionSequence( FormattingNode[] parts ) : base( parts[ 0 ].FirstToken, parts[ parts.Length - 1 ].LastToken )
    {
        Parts = parts;
    }

    /// <summary>
    /// Format all parts
    /// </summary>
    public override void Format( Statement2 statement, BracketNode bracket, StatementFormattingSettings settings, int indentLevel, IWatchEditor writer )
    {
        base.Format( statement, bracket, settings, indentLevel, writer );
        if( Parts != null )
        {
            for( int i = 0; i < Parts.Length; i++ )
            {
                FormattingNode part = Parts[ i ];
                // Operators receive the whole parts array and their own index instead of being
                // formatted in isolation.
                OperatorNode operatorNode = part as OperatorNode;
                if( operatorNode != null )
                    operatorNode.FormatOperatorSpacing( statement, bracket, settings, indentLevel, writer, Parts, i );
                else
                    part.Format( statement, bracket, settings, indentLevel, writer );
            }
        }
    }

    /// <summary>
    /// Parse the parts of an expression up to one of the stop tokens
    /// </summary>
    public static ExpressionPart ParseSequence( StatementReader parser, StopTokens stopTokens, DeclarationContext context )
    {
        List<FormattingNode> parts = new List<FormattingNode>();
        bool atStart = true;
        bool afterAssignment = false;
        ExpressionChain.ChainBuilder chain = null;
        // afterAssignment is tracked so that, under UnnestedOpenBrace, a '{' after '=' does not
        // stop the sequence. A later '{' resets it.
        while( !parser.IsExhausted && !IsStopToken( parser.CurrentToken, stopTokens, afterAssignment ) )
        {
            TokenTypes.Token token = parser.CurrentToken;
            // An operator that is not a bracket ends the sequence in Statement context, and in any
            // context when it is not an expression operator.
            if( token.m_Info.Kind == Lexer.TokenKind.Operator && token.m_Token.Length > 0 && ( context == DeclarationContext.Statement || !Lexer.IsExpressionOperator( token.m_Token[ 0 ] ) ) && !Lexer.IsBracket( token.m_Token[ 0 ] ) )
                break;

            // Only the very first node may be parsed as an access label.
            bool allowAccessLabel = atStart && ( stopTokens & StopTokens.AccessLabelAllowed ) != 0;
            if( token.m_Token == "=" )
                afterAssignment = true;
            else if( token.m_Token == "{" )
                afterAssignment = false;

            // A '{' arriving while a chain is pending is parsed as a BlockStatement, which
            // completes and closes that chain.
            if( chain != null && token.m_Token == "{" )
            {
                BlockStatement block = BlockStatement.Parse( parser );
                if( block == null )
                    return null;
                ExpressionChain completed = chain.Complete( block );
                if( completed == null )
                    return null;
                parts.Add( completed );
                chain = null;
            }
            else
            {
                FormattingNode node = parser.ParseDeclaration( allowAccessLabel, context );
                atStart = false;
                if( node == null )
                    return null;

                // Each node either starts a chain, extends the pending one, or, if it cannot be
                // appended, flushes the chain into parts and is added on its own.
                if( chain == null )
                {
                    chain = ExpressionChain.ChainBuilder.TryStart( node );
                    if( chain == null )
                        parts.Add( node );
                }
                else if( !chain.TryAppend( node ) )
                {
                    chain.Flush( parts );
                    parts.Add( node );
                    chain = null;
                }

                // Once a label node is read under AccessLabelAllowed, parsing stops so the label
                // forms the whole result.
                if( ( stopTokens & StopTokens.AccessLabelAllowed ) != 0 && ( node is GenericNode || node is PairNode ) )
                    break;
            }
        }

        // A chain still pending at the end is flushed so that its nodes reach parts.
        if( chain != null )
            chain.Flush( parts );

        if( parts.Count == 0 )
            return new EmptyExpression();
        if( parts.Count == 1 )
            return parts[ 0 ];
        return new ExpressionSequence( parts.ToArray() );
    }

    /// <summary>
    /// Format a comma separated list; returns false if there are no commas
    /// </summary>
    public bool FormatCommaSeparated( Statement2 statement, BracketNode bracket, StatementFormattingSettings settings, int indentLevel, IWatchEditor writer )
    {
        // If no ',' operator exists, the method returns false before writing anything. For 'a, b'
        // the parts are 'a', ',' and 'b'.
        bool hasComma = false;
        foreach( FormattingNode part in Parts )
        {
            if( part is OperatorNode && part.FirstToken.m_Token == "," )
                hasComma = true;
        }
        if( !hasComma )
            return false;

        bool afterComma = false;
        foreach( FormattingNode part in Parts )
        {
            bool isComma = part is OperatorNode && part.FirstToken.m_Token == ",";
            if( isComma )
                writer.SetName( part.FirstToken, settings.Spacing.BeforeCommas ? " " : "" );
            else
            {
                // A part after a comma is placed at indentLevel, unless its first token's kind is
                // Done2 or Initial; then it is skipped entirely and not formatted.
                if( afterComma )
                {
                    if( part.FirstToken.m_Info.Kind == Lexer.TokenKind.Done2 || part.FirstToken.m_Info.Kind == Lexer.TokenKind.Initial )
                        continue;
                    writer.SetIndex( part.FirstToken, indentLevel );
                }
                part.Format( statement, bracket, settings, indentLevel, writer );
            }
            afterComma = isComma;
        }
        return true;
    }
}
