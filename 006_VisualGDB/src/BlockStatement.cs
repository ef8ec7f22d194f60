/*
 * Parses a brace-enclosed list of statements and formats its braces and contents. Parse records
 * the opening brace, calls the reader's ParseStatement repeatedly until it meets '}', then records
 * that closing brace. FormatBraces is static and takes the braces as arguments; FormatStatements
 * applies it and then formats each child. Catch clauses, function bodies and type bodies call
 * FormatStatements with their own NewLineMode and extra indent. The internal isCaseBlock flag
 * makes FormatBraces use IndentCaseBraces instead of IndentBraces.
 */
using System.Collections.Generic;
using CppEngine.Statements;
using Token = TokenTypes.Token;

// statements enclosed in braces
public class BlockStatement : Statement2
{
    public BlockStatement()
    {
        statements = new List<Statement2>();
    }

    public bool IsUnterminated { get { return unterminated; } }

    internal static BlockStatement Parse(StatementReader p)
    {
        BlockStatement block = new BlockStatement();
        block.openBrace = p.CurrentToken;
        // Returns null when no token follows the opening brace.
        if (!p.Advance())
            return null;

        while (p.CurrentToken.Text != "}")
        {
            Statement2 statement = p.ParseStatement();
            if (statement == null)
            {
                // When the reader IsEnabled, a failed inner statement does not discard the block:
                // it keeps the statements read so far, is marked unterminated, and takes
                // closeBrace from the token the reader stopped on.
                if (p.IsEnabled)
                {
                    block.unterminated = true;
                    break;
                }
                return null;
            }
            block.statements.Add(statement);
        }
        block.closeBrace = p.CurrentToken;
        p.Advance();
        return block;
    }

    public Token OpenBrace { get { return openBrace; } }
    public Token CloseBrace { get { return closeBrace; } }

    public override IEnumerable<Statement2> GetChildren()
    {
        return statements;
    }

    public static void FormatBraces(StatementFormattingSettings s, int indentation, IWatchEditor w, bool isEmpty, Token openBrace, Token closeBrace, StatementFormattingSettings.NewLineMode mode, bool isCaseBlock)
    {
        bool indentBraces = isCaseBlock ? s.Indentation.IndentCaseBraces : s.Indentation.IndentBraces;
        bool handled = false;
        // Braces on one line are handled here, with spacing set only for an empty pair, unless
        // Layout is StepKind3.Out and a non-default NewLineMode is requested; that case falls
        // through to the multi-line handling below.
        if (ReferenceEquals(openBrace.Line, closeBrace.Line))
        {
            if (w.Layout != StepKind3.Out || mode == default(StatementFormattingSettings.NewLineMode))
            {
                if (isEmpty)
                {
                    w.SetName(closeBrace, s.Spacing.BetweenEmptyBraces ? " " : "");
                    if (!openBrace.NewLineBefore)
                        w.SetName(openBrace, " ");
                    else
                        w.SetSize(openBrace, indentation);
                }
                handled = true;
            }
        }
        if (!handled)
        {
            // Example: indentation 2 with IndentBraces on gives braceIndent 3 for both braces;
            // with it off, both get 2.
            int braceIndent = indentation + (indentBraces ? 1 : 0);
            // Remove always calls SetName with a space on the open brace and Add always calls
            // SetIndex; any other mode chooses by whether the brace already had a line break
            // before it.
            if (mode == StatementFormattingSettings.NewLineMode.Remove)
                w.SetName(openBrace, " ");
            else if (mode == StatementFormattingSettings.NewLineMode.Add)
                w.SetIndex(openBrace, braceIndent);
            else if (openBrace.NewLineBefore)
                w.SetSize(openBrace, braceIndent);
            else
                w.SetName(openBrace, " ");
            w.SetIndex(closeBrace, braceIndent);
        }
    }

    public void FormatStatements(StatementFormattingSettings s, int indentation, IWatchEditor w, StatementFormattingSettings.NewLineMode mode, int extraIndent)
    {
        // A null or empty statement list counts as empty for the brace spacing.
        FormatBraces(s, indentation, w, statements == null || statements.Count == 0, openBrace, closeBrace, mode, isCaseBlock);
        if (statements != null)
        {
            int contentIndent = indentation + extraIndent;
            // Applies only when AfterOpeningBrace is on, the block spans several lines and the
            // first statement starts on the opening brace's line; that statement's start token
            // then gets SetIndex at the content indent.
            if (s.NewLines.AfterOpeningBrace && statements.Count != 0 &&
                ReferenceEquals(statements[0].StartToken.Line, openBrace.Line) &&
                !ReferenceEquals(openBrace.Line, closeBrace.Line))
            {
                w.SetIndex(statements[0].StartToken, contentIndent);
            }
            // Each child is formatted at indentation + extraIndent, e.g. 1 + 1 = 2 when block
            // contents are indented.
            foreach (Statement2 statement in statements)
                statement.Format(s, contentIndent, w);
        }
    }

    public override void Format(StatementFormattingSettings s, int indentation, IWatchEditor w)
    {
        base.Format(s, indentation, w);
        // A bare block passes Keep, so FormatBraces decides by the line break already before the
        // open brace.
        FormatStatements(s, indentation, w, StatementFormattingSettings.NewLineMode.Keep, s.Indentation.IndentBlockContents ? 1 : 0);
    }

    private Token openBrace;
    private Token closeBrace;
    private bool unterminated;
    private List<Statement2> statements;
    internal bool isCaseBlock;
}
