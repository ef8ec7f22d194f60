using CppEngine.Statements;

/// <summary>
/// A statement that declares something with a braced part the formatter lays out (see
/// BodyDeclaration).
/// </summary>
internal class DeclarationStatement : FormattableStatement
{
	public new readonly Declaration Declaration;

	public DeclarationStatement(Declaration declaration)
	{
		Declaration = declaration;
	}

	public override CodeModel.CodeNode GetFirstNode() => Declaration.Tokens.Count > 0 ? Declaration.Tokens[0] : default(CodeModel.CodeNode);

	public override CodeModel.CodeNode GetLastNode() => Declaration.Tokens.Count > 0 ? Declaration.Tokens[Declaration.Tokens.Count - 1] : default(CodeModel.CodeNode);

	/// <summary>
	/// The lines inside the braces go one level in and the closing brace back at the
	/// declaration's level; other continuation lines one level in.
	/// </summary>
	public override void Format(StatementFormattingSettings settings, int level, FormatVisitor visitor)
	{
		var tokens = Declaration.Tokens;
		if (tokens.Count == 0)
			return;
		visitor.MarkLineOverride(tokens[0], level);
		var body = Declaration as BodyDeclaration;
		if (body == null)
		{
			FormatContinuation(tokens, 0, tokens.Count, settings, level, visitor);
			return;
		}
		int open = tokens.FindIndex(t => t.Coordinates == body.Open.Coordinates);
		int close = body.Close.IsValid() ? tokens.FindIndex(t => t.Coordinates == body.Close.Coordinates) : tokens.Count;
		if (open < 0)
		{
			FormatContinuation(tokens, 0, tokens.Count, settings, level, visitor);
			return;
		}
		FormatContinuation(tokens, 0, open + 1, settings, level, visitor);
		for (int i = open + 1; i < close; i++)
			visitor.MarkLineOverride(tokens[i], level + 1);
		if (close < tokens.Count)
		{
			visitor.MarkLineOverride(tokens[close], level);
			FormatContinuation(tokens, close, tokens.Count, settings, level, visitor);
		}
	}
}
