using System.Collections.Generic;
using CppEngine.Statements;

/// <summary>
/// A braced block of statements: its braces (Close is invalid while the block is not closed in
/// the text read) and the statements inside.
/// </summary>
internal class StatementBody : FormattableStatement
{
	/// <summary>What the block belongs to; it decides how labels inside are indented.</summary>
	public enum BlockKind
	{
		Block,
		Switch,
		Type,
	}

	public CodeModel.CodeNode Open;
	public CodeModel.CodeNode Close;
	public BlockKind Kind;
	public readonly List<FormattableStatement> Statements = new List<FormattableStatement>();

	public override CodeModel.CodeNode GetFirstNode() => Open;

	public override CodeModel.CodeNode GetLastNode()
	{
		if (Close.IsValid())
			return Close;
		for (int i = Statements.Count - 1; i >= 0; i--)
		{
			var last = Statements[i].GetLastNode();
			if (last.IsValid())
				return last;
		}
		return Open;
	}

	public override IEnumerable<FormattableStatement> GetChildren() => Statements;

	/// <summary>A block standing on its own: its braces at the level, its statements one level in.</summary>
	public override void Format(StatementFormattingSettings settings, int level, FormatVisitor visitor)
	{
		int braceLevel = level + (settings.Indentation.IndentBraces ? 1 : 0);
		visitor.MarkLineOverride(Open, braceLevel);
		FormatContents(settings, braceLevel, braceLevel + (settings.Indentation.IndentBlockContents ? 1 : 0), visitor);
	}

	/// <summary>
	/// Lays out the statements of the block at the content level (case and access labels as the
	/// settings ask) and its closing brace at the brace level; the opening brace is placed by the
	/// statement that owns the block.
	/// </summary>
	public void FormatContents(StatementFormattingSettings settings, int braceLevel, int contentLevel, FormatVisitor visitor)
	{
		int caseLabelLevel = braceLevel + (settings.Indentation.IndentCaseLabels ? 1 : 0);
		int caseContentLevel = caseLabelLevel + (settings.Indentation.IndentCaseContents ? 1 : 0);
		bool inCase = false;
		foreach (var statement in Statements)
		{
			var label = statement as IndentationRunner.TokenStatement;
			var labelKind = label?.Kind ?? IndentationRunner.TokenStatement.StatementKind.Plain;
			if (Kind == BlockKind.Switch && labelKind == IndentationRunner.TokenStatement.StatementKind.CaseLabel)
			{
				statement.Format(settings, caseLabelLevel, visitor);
				inCase = true;
			}
			else if (labelKind == IndentationRunner.TokenStatement.StatementKind.AccessLabel)
				statement.Format(settings, braceLevel + (settings.Indentation.IndentAccessSpecifiers ? 1 : 0), visitor);
			else if (labelKind == IndentationRunner.TokenStatement.StatementKind.GotoLabel)
			{
				switch (settings.Indentation.IndentLabels)
				{
					case StatementFormattingSettings.LabelIndentation.Leftmost:
						visitor.MarkLineOverride(statement.GetFirstNode(), -1);
						break;
					case StatementFormattingSettings.LabelIndentation.LessOneIndent:
						statement.Format(settings, contentLevel > 0 ? contentLevel - 1 : 0, visitor);
						break;
					default:
						statement.Format(settings, contentLevel, visitor);
						break;
				}
			}
			else
				statement.Format(settings, Kind == BlockKind.Switch && inCase ? caseContentLevel : contentLevel, visitor);
		}
		visitor.MarkLineOverride(Close, braceLevel);
	}
}
