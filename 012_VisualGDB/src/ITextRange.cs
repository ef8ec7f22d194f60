/// <summary>
/// A range of lines in an editable document, which follows edits made around it.
/// </summary>
public interface ITextRange
{
}
