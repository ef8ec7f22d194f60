using System.Collections.Generic;
using CppEngine.Statements;

/// <summary>
/// A statement headed by a keyword and followed by a body: if/else branches, for, while, do
/// (with its tail "while (...);" in Tail), switch, try/catch, and the blocks of namespace and
/// extern "C". Header holds the keyword(s) and the head up to the body.
/// </summary>
internal class ControlStatement : FormattableStatement
{
	public readonly List<CodeModel.CodeNode> Header;
	public FormattableStatement Body;
	public readonly List<CodeModel.CodeNode> Tail = new List<CodeModel.CodeNode>();

	public ControlStatement(List<CodeModel.CodeNode> header)
	{
		Header = header;
	}

	/// <summary>The keyword that opens the statement ("if", "for", "else", "namespace"...).</summary>
	public string Keyword => Header.Count > 0 ? Header[0].Value : null;

	public override CodeModel.CodeNode GetFirstNode() => Header.Count > 0 ? Header[0] : default(CodeModel.CodeNode);

	public override CodeModel.CodeNode GetLastNode()
	{
		if (Tail.Count > 0)
			return Tail[Tail.Count - 1];
		var last = Body?.GetLastNode() ?? default(CodeModel.CodeNode);
		if (last.IsValid())
			return last;
		return Header.Count > 0 ? Header[Header.Count - 1] : default(CodeModel.CodeNode);
	}

	public override IEnumerable<FormattableStatement> GetChildren()
	{
		if (Body != null)
			yield return Body;
	}

	public override void Format(StatementFormattingSettings settings, int level, FormatVisitor visitor)
	{
		if (Header.Count > 0)
		{
			visitor.MarkLineOverride(Header[0], level);
			FormatContinuation(Header, 0, Header.Count, settings, level, visitor);
		}

		var body = Body as StatementBody;
		if (body != null)
		{
			int braceLevel = level + (settings.Indentation.IndentBraces ? 1 : 0);
			int contentLevel;
			switch (Keyword)
			{
				case "namespace":
					contentLevel = braceLevel + (settings.Indentation.IndentNamespaceContents ? 1 : 0);
					PlaceOpeningBrace(body.Open, braceLevel, settings.NewLines.Namespaces, settings.NewLines.NewNamespaces, visitor);
					break;
				case "extern":
					contentLevel = braceLevel + (settings.Indentation.IndentExternBlockContents ? 1 : 0);
					PlaceOpeningBrace(body.Open, braceLevel, settings.NewLines.Namespaces, settings.NewLines.NewNamespaces, visitor);
					break;
				case "switch":
					contentLevel = braceLevel + (settings.Indentation.IndentCaseLabels ? 1 : 0) + (settings.Indentation.IndentCaseContents ? 1 : 0);
					PlaceOpeningBrace(body.Open, braceLevel, settings.NewLines.ControlBlocks, settings.NewLines.NewControlBlocks, visitor);
					break;
				default:
					contentLevel = braceLevel + (settings.Indentation.IndentBlockContents ? 1 : 0);
					PlaceOpeningBrace(body.Open, braceLevel, settings.NewLines.ControlBlocks, settings.NewLines.NewControlBlocks, visitor);
					break;
			}
			body.FormatContents(settings, braceLevel, contentLevel, visitor);
		}
		else if (Body != null)
		{
			// A body without braces goes one level deeper than its keyword.
			visitor.MarkLineOverride(Body.GetFirstNode(), level + 1);
			Body.Format(settings, level + 1, visitor);
		}

		if (Tail.Count > 0)
		{
			var keyword = Tail[0];
			// The "while" of a do-while follows the closing brace or starts a line, as the While
			// setting asks, when the code is formatted.
			if (visitor.Options == EditorOptions.None && body != null && body.Close.IsValid())
			{
				if (settings.NewLines.While && !keyword.StartsLine)
					visitor.QueueIndentLevels(keyword, level);
				else if (!settings.NewLines.While && keyword.StartsLine)
					visitor.QueueIndentEdit(keyword, " ");
			}
			visitor.MarkLineOverride(keyword, level);
			FormatContinuation(Tail, 0, Tail.Count, settings, level, visitor);
		}
	}
}
