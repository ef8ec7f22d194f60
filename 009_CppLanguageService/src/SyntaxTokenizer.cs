/// <summary>
/// How a CodeEditorBase asks for the colouring of a line: a tokenizer gets the line and the state
/// the previous line ended in, reports each token (its kind, an index into the editor's
/// syntaxHighlightingBrushes, and its place in the line) to the sink, and gives the state the line
/// ends in.
/// </summary>
public static class SyntaxTokenizer
{
	/// <summary>Receives the tokens of a line.</summary>
	public interface ITokenSink
	{
		void AddToken(int kind, int start, int length);
	}

	/// <summary>Tokenizes one line; false when the line could not be tokenized.</summary>
	public delegate bool TokenizeHandler(int initialState, string line, ITokenSink sink, out int finalState);
}
