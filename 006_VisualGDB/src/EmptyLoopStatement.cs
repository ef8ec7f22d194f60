/*
 * Formats a HeaderStatement built from a LoopHeader and the separator token straight after it.
 * HeaderToken returns that separator instead of the header's e token. Format always takes the
 * empty-statement path of FormatBody, while a true argument applies the empty-loop-body rules.
 */
using CppEngine.Statements;

public class EmptyLoopStatement: HeaderStatement
{
	public EmptyLoopStatement(LoopHeader s, 
							TokenTypes.Token separatorToken, 
							TokenTypes.Token lineEndingToken): base(s, separatorToken, lineEndingToken)
	{
	}

	public override TokenTypes.Token HeaderToken
	{
		get
		{
			return terminator;
		}
	}

	public override void Format(StatementFormattingSettings formattingSettings, int currentLevel, FormatWriter editor)
	{
		FormatBody(formattingSettings, currentLevel, editor, false);
	}

	/// <summary>
	/// When isLoopBodyEmpty is true, Space and Newline only place the separator and skip
	/// base.Format entirely, so the header is not formatted on that path.
	/// </summary>
	public void FormatBody(StatementFormattingSettings formattingSettings, int currentLevel, FormatWriter editor, bool isLoopBodyEmpty)
	{
		if(isLoopBodyEmpty)
		{//Affect new lines before empty statement bodies
			switch(formattingSettings.NewLines.BeforeEmptyLoopBodies)
			{
			case StatementFormattingSettings.SpaceOrNewLine.Space:
				editor.e_2(terminator, " ");
				break;

			case StatementFormattingSettings.SpaceOrNewLine.Newline:
				editor.g_2(terminator, currentLevel);
				break;

			default:
				base.Format(formattingSettings, currentLevel, editor);
				break;
			}
		}
		else
		{//Affect new lines before empty statements
			if(formattingSettings.NewLines.BeforeEmptyStatements)
				editor.g_2(terminator, currentLevel);
			else
				base.Format(formattingSettings, currentLevel, editor);
		}
	}
}
