/// <summary>
/// A project that can tell which GDB executable its debugging uses.
/// </summary>
public interface IGDBPathRetriever
{
}
