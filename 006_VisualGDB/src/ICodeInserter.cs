/// <summary>
/// Puts generated text into the editor at its caret.
/// </summary>
public interface ICodeInserter
{
	void InsertText(string text);
}
