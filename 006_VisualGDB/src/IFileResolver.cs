/// <summary>
/// Resolves a path to another resolver and exposes a trace event context.
/// </summary>
public interface IFileResolver {
    IFileResolver ResolvePath(string path);
    ITraceEventHandler Context {
        get;
    }
}
