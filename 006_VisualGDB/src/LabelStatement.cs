/*
 * A label statement built from a GenericNode; Format places it by the IndentLabels setting.
 */
using CppEngine.Statements;
using Token = TokenTypes.Token;

public class LabelStatement : ExpressionStatement
{
    public LabelStatement(GenericNode name) : base(name, name.LastToken, default(Token))
    { }

    public override void Format(StatementFormattingSettings s, int indentation, IWatchEditor w)
    {
        StatementFormattingSettings.LabelIndentation li = s.Indentation.IndentLabels;
        // The default LabelIndentation formats one level less, clamped at 0; Leftmost calls
        // SetSize with int.MinValue on the first token and returns, skipping all other formatting,
        // including the end token.
        if (li == default(StatementFormattingSettings.LabelIndentation))
        {
            indentation = System.Math.Max(0, indentation - 1);
        }
        else if (li == StatementFormattingSettings.LabelIndentation.Leftmost)
        {
            w.SetSize(declarator.FirstToken, int.MinValue);
            return;
        }
        base.Format(s, indentation, w);
        w.SetName(EndToken, "");
    }
}
