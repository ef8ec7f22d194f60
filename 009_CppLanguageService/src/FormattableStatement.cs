using System.Collections.Generic;
using CppEngine.Statements;

/// <summary>
/// A statement of C/C++ code as the statement formatter reads it (IndentationRunner): its
/// tokens from the first (f_2) to the last (g_2), the statements it holds (c_2), and how it lays
/// itself out at an indentation level (h_2).
/// </summary>
internal abstract class FormattableStatement
{
	/// <summary>
	/// The declaration a DeclarationStatement makes (for instance one with a braced initializer,
	/// BodyDeclaration).
	/// </summary>
	public abstract class Declaration
	{
		/// <summary>The tokens of the declaration, in order.</summary>
		public readonly List<CodeModel.CodeNode> Tokens;

		protected Declaration(List<CodeModel.CodeNode> tokens)
		{
			Tokens = tokens;
		}
	}

	/// <summary>The statement's first token.</summary>
	public abstract CodeModel.CodeNode GetFirstNode();

	/// <summary>The statement's last token (a statement cut off by the end of the text ends with the last token read).</summary>
	public abstract CodeModel.CodeNode GetLastNode();

	/// <summary>The statements directly inside this one, in order.</summary>
	public virtual IEnumerable<FormattableStatement> GetChildren()
	{
		yield break;
	}

	/// <summary>
	/// Lays the statement out with its first line at the given indentation level: the lines it
	/// starts get their levels, continuation lines one level more.
	/// </summary>
	public abstract void Format(StatementFormattingSettings settings, int level, FormatVisitor visitor);

	/// <summary>
	/// Indents the lines that the given tokens start, after the first token of the statement:
	/// continuation lines one level deeper than the statement. Lines inside a parenthesised list
	/// keep their indentation (relative to the line before) when the settings ask to keep it, or
	/// align to the opening parenthesis when parenthesis-based indentation is on.
	/// </summary>
	protected static void FormatContinuation(IList<CodeModel.CodeNode> tokens, int first, int end, StatementFormattingSettings settings, int level, FormatVisitor visitor)
	{
		var open = new Stack<int>();
		for (int i = first; i < end; i++)
		{
			var token = tokens[i];
			string text = token.Value;
			if (i > first && open.Count == 0)
				visitor.MarkLineOverride(token, level + 1);
			else if (i > first && !settings.Indentation.KeepExistingParameterIndentation)
				visitor.MarkLineOverride(token, level + 1);

			if (text == "(")
				open.Push(i);
			else if (text == ")" && open.Count > 0)
			{
				var start = tokens[open.Pop()];
				if (settings.Indentation.EnableParenthesisBasedIndentation && start.Line != null && token.Line != null && start.Line.LineNumber != token.Line.LineNumber)
					visitor.AddScope(start, token, true);
			}
		}
	}

	/// <summary>
	/// Places an opening brace as the new-line settings ask: on a line of its own (Add) or after
	/// the header (Remove); Keep leaves it. The settings for freshly typed code apply when the
	/// brace was just typed.
	/// </summary>
	protected static void PlaceOpeningBrace(CodeModel.CodeNode brace, int braceLevel, StatementFormattingSettings.NewLineMode existing, StatementFormattingSettings.NewLineMode typed, FormatVisitor visitor)
	{
		if (!brace.IsValid())
			return;
		var mode = visitor.Options == EditorOptions.OpeningBrace ? typed : existing;
		bool startsLine = brace.StartsLine;
		if (mode == StatementFormattingSettings.NewLineMode.Add && !startsLine)
			visitor.QueueIndentLevels(brace, braceLevel);
		else if (mode == StatementFormattingSettings.NewLineMode.Remove && startsLine)
			visitor.QueueIndentEdit(brace, " ");
		else
			visitor.MarkLineOverride(brace, braceLevel);
	}

	/// <summary>
	/// Formats a head (its first line at the statement's level, the rest as a continuation) and
	/// the braced body after it, the brace placed as the given new-line settings ask.
	/// </summary>
	protected static void FormatHeaderAndBody(List<CodeModel.CodeNode> header, StatementBody body, StatementFormattingSettings.NewLineMode existing, StatementFormattingSettings.NewLineMode typed, StatementFormattingSettings settings, int level, FormatVisitor visitor)
	{
		if (header.Count > 0)
		{
			visitor.MarkLineOverride(header[0], level);
			FormatContinuation(header, 0, header.Count, settings, level, visitor);
		}
		if (body == null)
			return;
		int braceLevel = level + (settings.Indentation.IndentBraces ? 1 : 0);
		PlaceOpeningBrace(body.Open, braceLevel, existing, typed, visitor);
		body.FormatContents(settings, braceLevel, braceLevel + (settings.Indentation.IndentBlockContents ? 1 : 0), visitor);
	}

	// Short names under which some callers reach the members above.
	public CodeModel.CodeNode f_2() { return GetFirstNode(); }
	public CodeModel.CodeNode g_2() { return GetLastNode(); }
	public IEnumerable<FormattableStatement> c_2() { return GetChildren(); }
	public void h_2(StatementFormattingSettings settings, int level, FormatVisitor visitor) { Format(settings, level, visitor); }
}
