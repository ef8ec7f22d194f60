using System.Collections.Generic;
using System.Linq;
using CppEngine.Statements;

/// <summary>
/// Base of the statements StatementReader parses. Statements give their first and last tokens
/// either as StartToken/EndToken or as FirstToken/LastToken; each pair falls back on the other, and
/// a statement that gives neither spans its children.
/// </summary>
public abstract class Statement2
{
    public virtual TokenTypes.Token StartToken { get { return GetChildren().First().FirstToken; } }
    public virtual TokenTypes.Token EndToken { get { return GetChildren().Last().LastToken; } }
    public virtual TokenTypes.Token FirstToken { get { return StartToken; } }
    public virtual TokenTypes.Token LastToken { get { return EndToken; } }

    /// <summary>
    /// The keyword that opens the statement (class, enum, template...); by default its first token.
    /// </summary>
    public virtual TokenTypes.Token KeywordToken { get { return FirstToken; } }

    /// <summary>
    /// The name the statement declares; by default the last token before its terminator.
    /// </summary>
    public virtual TokenTypes.Token DeclaredName { get { return GetChildren().Any() ? GetChildren().Last().DeclaredName : FirstToken; } }

    /// <summary>
    /// Whether the statement continues the line of the text before it, so that formatting leaves
    /// its first token where it is instead of starting it on an indented line.
    /// </summary>
    protected virtual bool IsAttached { get { return false; } }

    public virtual IEnumerable<Statement2> GetChildren()
    {
        return Enumerable.Empty<Statement2>();
    }

    public virtual IEnumerable<Statement2> EnumerateChildren()
    {
        return GetChildren();
    }

    /// <summary>
    /// Places the statement's first token at the given indentation level; derived statements then
    /// format their own parts.
    /// </summary>
    public virtual void Format(StatementFormattingSettings settings, int indentLevel, IWatchEditor writer)
    {
        if (!IsAttached)
            writer.SetIndex(FirstToken, indentLevel);
    }
}
