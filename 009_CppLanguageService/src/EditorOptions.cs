/// <summary>
/// The typed character that triggered an automatic reformatting of the statement before the
/// caret; the indenter adjusts how far back it reformats by it.
/// </summary>
public enum EditorOptions
{
	None,
	Semicolon,
	ClosingBrace,
	OpeningBrace,
	ElseKeyword,
}
