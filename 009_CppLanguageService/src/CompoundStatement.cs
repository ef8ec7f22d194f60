using System.Collections.Generic;
using CppEngine.Statements;

/// <summary>
/// An if statement with its else branches ("if ... else if ... else"): each branch is a
/// ControlStatement, all at one level.
/// </summary>
internal class CompoundStatement : FormattableStatement
{
	public FormattableStatement[] Statements;

	public CompoundStatement(FormattableStatement[] statements)
	{
		Statements = statements ?? new FormattableStatement[0];
	}

	public override CodeModel.CodeNode GetFirstNode() => Statements.Length > 0 ? Statements[0].GetFirstNode() : default(CodeModel.CodeNode);

	public override CodeModel.CodeNode GetLastNode() => Statements.Length > 0 ? Statements[Statements.Length - 1].GetLastNode() : default(CodeModel.CodeNode);

	public override IEnumerable<FormattableStatement> GetChildren() => Statements;

	/// <summary>
	/// The branches share the level; an "else" goes on a line of its own or after the closing
	/// brace before it as the Else setting asks, when the code is formatted or the else typed.
	/// </summary>
	public override void Format(StatementFormattingSettings settings, int level, FormatVisitor visitor)
	{
		for (int i = 0; i < Statements.Length; i++)
		{
			var branch = Statements[i];
			var keyword = branch.GetFirstNode();
			if (i > 0 && (visitor.Options == EditorOptions.None || visitor.Options == EditorOptions.ElseKeyword))
			{
				bool afterBrace = (Statements[i - 1] as ControlStatement)?.Body is StatementBody previous && previous.Close.IsValid();
				if (settings.NewLines.Else && !keyword.StartsLine)
					visitor.QueueIndentLevels(keyword, level);
				else if (!settings.NewLines.Else && keyword.StartsLine && afterBrace)
					visitor.QueueIndentEdit(keyword, " ");
			}
			branch.Format(settings, level, visitor);
		}
	}
}
