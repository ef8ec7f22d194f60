/// <summary>
/// Gives a template evaluator the text of the source files it quotes.
/// </summary>
public interface EvaluatorContext
{
	/// <summary>
	/// Returns the text between the start and end offsets of the given file; throws when the file
	/// cannot be read.
	/// </summary>
	string ReadSourceRange(string path, int start, int end);
}
