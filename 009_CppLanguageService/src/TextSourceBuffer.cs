/// <summary>
/// A piece of text handed to a CodeEditorBase as its code (CodeEditorBase.Code).
/// </summary>
public class TextSourceBuffer
{
	public string Text;
}
