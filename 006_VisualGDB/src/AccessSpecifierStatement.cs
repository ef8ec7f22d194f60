/*
 * Statement built by ExpressionStatement.Parse from a PairNode, with no following token; its
 * Format lowers the indentation by one level, clamped at zero, unless IndentAccessSpecifiers is
 * set.
 */
using CppEngine.Statements;
using Token = TokenTypes.Token;

public class AccessSpecifierStatement : ExpressionStatement
{
    public AccessSpecifierStatement(PairNode name) : base(name, name.LastToken, default(Token))
    {
    }

    public override void Format(StatementFormattingSettings s, int indentation, IWatchEditor w)
    {
        if (!s.Indentation.IndentAccessSpecifiers)
            indentation = System.Math.Max(0, indentation - 1);
        base.Format(s, indentation, w);
        w.SetName(EndToken, "");
    }
}
