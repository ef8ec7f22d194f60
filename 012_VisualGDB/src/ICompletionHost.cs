/// <summary>
/// A completion session as the language service's completion machinery sees it.
/// </summary>
public interface ICompletionHost
{
}
