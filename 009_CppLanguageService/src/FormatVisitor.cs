/// <summary>
/// What the statements of the C/C++ statement formatter (FormattableStatement.h_2) write their
/// layout to: the indentation level of the lines they start, the whitespace around tokens and
/// the scopes that align their contents. SmartIndenter's editor turns the requests into text
/// edits.
/// </summary>
internal interface FormatVisitor
{
	/// <summary>What started the formatting (a typed character) or None for an explicit format.</summary>
	EditorOptions Options { get; }

	/// <summary>
	/// The whitespace before the token becomes the text; a token that starts its line is joined
	/// onto the line before instead, with the text between them.
	/// </summary>
	void QueueIndentEdit(CodeModel.CodeNode node, string text);

	/// <summary>The whitespace after the token becomes the text.</summary>
	void QueueDedentEdit(CodeModel.CodeNode node, string text);

	/// <summary>
	/// The token stands at the given indentation level: the level of its line when it starts one,
	/// else a line break is put before it and the new line takes the level.
	/// </summary>
	void QueueIndentLevels(CodeModel.CodeNode node, int count);

	/// <summary>The line the token starts (if it starts one) takes the given indentation level.</summary>
	void MarkLineOverride(CodeModel.CodeNode node, int level);

	/// <summary>The line takes the given indentation level (a negative level clears its indent).</summary>
	void SetLineOverride(int line, int level);

	/// <summary>
	/// The lines between the two tokens align to the column after the first one (a parenthesised
	/// argument list running over several lines).
	/// </summary>
	void AddScope(CodeModel.CodeNode start, CodeModel.CodeNode end, bool isBlockScope);
}
