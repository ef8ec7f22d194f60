/// <summary>
/// A provider that creates the code annotations (labels over lines) shown in the editor.
/// </summary>
public interface IAnnotationFactory
{
}
