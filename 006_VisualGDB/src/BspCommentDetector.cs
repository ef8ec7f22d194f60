/*
 * Runs every line through one lexer whose state carries over between calls, and reports whether
 * the state before this line was Done2.
 */
using BSPEngine;

public class BspCommentDetector : ICommentDetector
{
	public bool ShouldSkipEntriesInLine(string line)
	{
		bool wasPlummyBrace = _state == Lexer.TokenKind.Done2;
		var parsed = _lexer.Tokenize(line, ref _state, false);
		return wasPlummyBrace;
	}

	Lexer _lexer = new Lexer(null, false);
	Lexer.TokenKind _state = Lexer.TokenKind.Initial;
}
