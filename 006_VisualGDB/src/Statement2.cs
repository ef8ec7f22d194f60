using System.Collections.Generic;
using System.Linq;
using CppEngine.Statements;
using Token = TokenTypes.Token;

/// <summary>
/// Base of the statements StatementReader parses. Statements give their first and last tokens
/// either as StartToken/EndToken or as FirstToken/LastToken; each pair falls back on the other, and
/// a statement that gives neither spans its children.
/// </summary>
public abstract class Statement2
{
    public virtual Token StartToken { get { return GetChildren().First().FirstToken; } }
    public virtual Token EndToken { get { return GetChildren().Last().LastToken; } }
    public virtual Token FirstToken { get { return StartToken; } }
    public virtual Token LastToken { get { return EndToken; } }

    /// <summary>
    /// The keyword that opens the statement (class, enum, template...); by default its first token.
    /// </summary>
    public virtual Token KeywordToken { get { return FirstToken; } }

    /// <summary>
    /// The name the statement declares; by default the last token before its terminator.
    /// </summary>
    public virtual Token DeclaredName { get { return GetChildren().Any() ? GetChildren().Last().DeclaredName : FirstToken; } }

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
        writer.SetIndex(FirstToken, indentLevel);
    }
}
