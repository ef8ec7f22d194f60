/*
 * Parses a C++ brace initializer list into target/value items, then rewrites the whitespace around
 * its braces, commas and '=' signs to match the formatting settings. ParseBraceInitializer walks
 * the tokens from '{' to '}', using ExpressionPart.ParseUntil for each target and value. It keeps
 * every separator token so the formatter can reach them later. FormatItems works in two passes:
 * the first spaces and indents each item and measures the longest single-token target name; the
 * second uses that length to pad the '=' or the value when aligned assignments are requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CppEngine.Statements;

/// <summary>
/// Describes an initializer list such as '= { a = 1, b = 2 }'
/// </summary>
public class BraceInitializer : FormattingNode
{
    /// <summary>
    /// Items are kept in source order. An item may have no '=' and no value, as in '{ a, b }'; its
    /// EqualsToken is then a default token and its Value is null.
    /// </summary>
    public BraceInitializerItem[] Items;
    public TokenTypes.Token OpenBrace;

    /// <summary>
    /// The node spans from firstToken to the closing brace. firstToken is the '=' when there is
    /// one, otherwise the '{', so LastToken is always the '}'.
    /// </summary>
    public BraceInitializer( TokenTypes.Token firstToken, TokenTypes.Token openBrace, TokenTypes.Token closeBrace, List<BraceInitializerItem> items ) : base( firstToken, closeBrace )
    {
        OpenBrace = openBrace;
        Items = items.ToArray();
    }

    /// <summary>
    /// Parse a brace initializer, optionally preceded by an assignment
    /// </summary>
    public static BraceInitializer ParseBraceInitializer( TokenTypes.Token assignment, StatementReader parser )
    {
        // An invalid assignment token means a bare '{ ... }', while a valid one must be '='. In
        // both cases the current token must be the '{'.
        if( assignment.IsValid && assignment.m_Token != "=" )
            throw new ParseException( parser.CurrentToken, "Invalid brace initializer" );
        if( parser.CurrentToken.m_Token != "{" )
            throw new ParseException( parser.CurrentToken, "Invalid brace initializer" );

        TokenTypes.Token openBrace = parser.CurrentToken;
        // Running out of tokens right after '{' returns null rather than throwing, and every later
        // Advance failure in this method does the same.
        if( !parser.Advance() )
            return null;

        List<BraceInitializerItem> items = new List<BraceInitializerItem>();
        // A trailing comma such as '{ a, }' is accepted: after the comma is consumed, this check
        // sees '}' and the loop ends.
        while( parser.CurrentToken.m_Token != "}" )
        {
            // The target stops at ',' or '=' and, through IsStopToken, at any closing bracket, so
            // for 'a = 1' the target is just 'a'.
            ExpressionPart target = ExpressionPart.ParseUntil( parser, StopTokens.Comma | StopTokens.Equals );
            if( target == null )
                return null;

            TokenTypes.Token equalsToken;
            equalsToken = default( TokenTypes.Token );
            TokenTypes.Token comma;
            comma = default( TokenTypes.Token );
            ExpressionPart value = null;
            if( parser.CurrentToken.m_Token == "=" )
            {
                equalsToken = parser.CurrentToken;
                if( !parser.Advance() )
                    return null;
                // The value runs only to ','. In ParseUntil's untraced path, commas inside
                // brackets are skipped, so a value like 'f(x, y)' stays whole.
                value = ExpressionPart.ParseUntil( parser, StopTokens.Comma );
                if( value == null )
                    return null;
            }

            // After each item only ',' or '}' may follow; any other token throws instead of
            // returning null.
            if( parser.CurrentToken.m_Token == "," )
            {
                comma = parser.CurrentToken;
                if( !parser.Advance() )
                    return null;
            }
            else if( parser.CurrentToken.m_Token != "}" )
                throw new ParseException( parser.CurrentToken, "Invalid initializer list: expected a ','" );

            items.Add( new BraceInitializerItem() { Target = target, EqualsToken = equalsToken, Value = value, Comma = comma } );
        }

        TokenTypes.Token closeBrace = parser.CurrentToken;
        // The result of advancing past '}' is ignored, so an initializer at the very end of the
        // input still parses.
        parser.Advance();
        // Without an '=', the '{' also serves as FirstToken. FormatItems checks this to choose
        // between assignment spacing and BeforeBraceInitializer spacing.
        return new BraceInitializer( assignment.IsValid ? assignment : openBrace, openBrace, closeBrace, items );
    }

    /// <summary>
    /// Format this initializer
    /// </summary>
    public override void Format( Statement2 statement, BracketNode bracket, StatementFormattingSettings settings, int indentLevel, IWatchEditor writer )
    {
        // Brace initializers use their own alignment and new-line settings. FormatItems takes
        // these as parameters so other callers can supply different ones.
        FormatItems( statement, settings, bracket, indentLevel, writer, settings.Spacing.BraceInitializerAlignment, settings.NewLines.BraceInitializers );
    }

    /// <summary>
    /// Format the braces and the items, aligning the assignments if requested
    /// </summary>
    public void FormatItems( Statement2 statement, StatementFormattingSettings settings, BracketNode bracket, int indentLevel, IWatchEditor writer, StatementFormattingSettings.AdvancedEnumAlignment alignment, StatementFormattingSettings.NewLineMode newLineMode )
    {
        base.Format( statement, bracket, settings, indentLevel, writer );
        // Items sit one level deeper than the braces when IndentBlockContents is on; for example,
        // indentLevel 2 gives itemIndent 3.
        int itemIndent = indentLevel + ( settings.Indentation.IndentBlockContents ? 1 : 0 );
        // Line objects are compared by reference, so singleLine is true only when '{' and '}'
        // share the same line instance. When it is true, re-indenting and alignment are skipped.
        bool singleLine = object.ReferenceEquals( OpenBrace.m_Line, LastToken.m_Line );
        int longestName = 0;
        bool allOnSeparateLines = true;
        BlockStatement.FormatBraces( settings, indentLevel, writer, Items.Length == 0, OpenBrace, LastToken, newLineMode, false );

        string assignmentSpace = settings.Spacing.AssignmentOperator == StatementFormattingSettings.SpacingMode.RemoveSpaces ? "" : " ";
        // This relies on the enum's order: only modes declared after OneItemPerLine pad the '='
        // signs.
        bool alignAssignments = alignment > StatementFormattingSettings.AdvancedEnumAlignment.OneItemPerLine;

        // With '= {', the space around '=' follows AssignmentOperator, and Ignore leaves it
        // untouched. The '{' gets the same space unless its m_IsWhiteSpace flag is set.
        if( FirstToken.m_Token == "=" )
        {
            if( settings.Spacing.AssignmentOperator != StatementFormattingSettings.SpacingMode.Ignore )
            {
                writer.SetName( FirstToken, assignmentSpace );
                if( !OpenBrace.m_IsWhiteSpace )
                    writer.SetName( OpenBrace, assignmentSpace );
            }
        }
        else if( !OpenBrace.m_IsWhiteSpace && settings.Spacing.BeforeBraceInitializer && OpenBrace.m_LeadingWhitespace == "" )
            writer.SetName( OpenBrace, " " );

        if( !LastToken.m_IsWhiteSpace && newLineMode != StatementFormattingSettings.NewLineMode.Add )
            writer.SetName( LastToken, settings.Spacing.WithinBraceInitializer ? " " : "" );

        bool firstItem = true;
        foreach( BraceInitializerItem item in Items )
        {
            if( item.Target == null )
                continue;

            // The first item takes WithinBraceInitializer spacing, matching the '}'. Later items
            // take AfterCommas spacing because they follow a separator.
            if( firstItem )
            {
                if( !item.Target.FirstToken.m_IsWhiteSpace )
                    writer.SetName( item.Target.FirstToken, settings.Spacing.WithinBraceInitializer ? " " : "" );
            }
            else if( !item.Target.FirstToken.m_IsWhiteSpace )
                writer.SetName( item.Target.FirstToken, settings.Spacing.AfterCommas ? " " : "" );
            firstItem = false;

            // In a multi-line list with alignment on, each item is moved to itemIndent. Otherwise
            // SetSize is used, and any item whose first token lacks m_IsWhiteSpace clears
            // allOnSeparateLines.
            if( alignment != StatementFormattingSettings.AdvancedEnumAlignment.None && !singleLine )
                writer.SetIndex( item.Target.FirstToken, itemIndent );
            else
            {
                if( !item.Target.FirstToken.m_IsWhiteSpace )
                    allOnSeparateLines = false;
                writer.SetSize( item.Target.FirstToken, itemIndent );
            }

            // Only single-token targets count toward longestName. Any target spanning several
            // tokens turns alignment off for the whole list.
            if( item.Target.FirstToken.Equals( item.Target.LastToken ) )
                longestName = Math.Max( longestName, item.Target.FirstToken.m_Token.Length );
            else
                allOnSeparateLines = false;

            // Commas get BeforeCommas spacing here; the space after each comma is set on the next
            // item's target.
            writer.SetName( item.Comma, settings.Spacing.BeforeCommas ? " " : "" );
            item.Target.Format( statement, bracket, settings, indentLevel, writer );
            if( item.Value != null )
                item.Value.Format( statement, bracket, settings, indentLevel, writer );
        }

        // This second pass needs longestName and allOnSeparateLines computed over the whole list,
        // so it cannot be merged into the first loop.
        foreach( BraceInitializerItem item in Items )
        {
            if( item.EqualsToken.IsValid && item.Value != null )
            {
                if( alignAssignments && allOnSeparateLines && longestName > 0 && !singleLine )
                {
                    // Example: targets 'a' and 'bbb' give longestName 3, so 'a' gets padding 2.
                    // With assignmentSpace " ", AssignmentToLongestName puts the two extra spaces
                    // before '=' ('a   = 1'), while the other modes put them before the value ('a
                    // =   1').
                    int padding = Math.Max( longestName - item.Target.FirstToken.m_Token.Length, 0 );
                    if( alignment == StatementFormattingSettings.AdvancedEnumAlignment.AssignmentToLongestName )
                    {
                        writer.SetName( item.EqualsToken, assignmentSpace + new string( ' ', padding ) );
                        writer.SetName( item.Value.FirstToken, assignmentSpace );
                    }
                    else
                    {
                        writer.SetName( item.EqualsToken, assignmentSpace );
                        writer.SetName( item.Value.FirstToken, assignmentSpace + new string( ' ', padding ) );
                    }
                }
                else if( settings.Spacing.AssignmentOperator != StatementFormattingSettings.SpacingMode.Ignore )
                {
                    // When alignment does not apply, both sides of '=' get plain assignment
                    // spacing, unless AssignmentOperator is Ignore.
                    writer.SetName( item.EqualsToken, assignmentSpace );
                    writer.SetName( item.Value.FirstToken, assignmentSpace );
                }
            }
        }
    }

    /// <summary>
    /// One item of the initializer list, such as 'a = 1,'
    /// </summary>
    public struct BraceInitializerItem
    {
        /// <summary>
        /// ParseBraceInitializer never stores a null Target. EqualsToken and Comma are default
        /// tokens when absent.
        /// </summary>
        public ExpressionPart Target;
        public TokenTypes.Token EqualsToken;
        public ExpressionPart Value;
        public TokenTypes.Token Comma;
    }
}
