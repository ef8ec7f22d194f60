/// <summary>
/// A source of code annotations that tells the annotation manager when its annotations change; the manager attaches to it and detaches from it.
/// </summary>
public interface IAnnotationChangeNotifier
{
}
