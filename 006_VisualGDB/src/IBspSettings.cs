/// <summary>
/// A named entry with path, version, enabled and default flags, setters for timeout and build
/// options, and a name lookup.
/// </summary>
public interface IBspSettings : IAsyncRunner
{
    string Name
    {
        get;
    }
    string Path
    {
        get;
    }
    bool IsEnabled
    {
        get;
    }
    bool IsDefault
    {
        get;
    }
    string Version
    {
        get;
    }
    void SetTimeout(int timeout);
    void SetOptions(BuildOptions options);
    bool Contains(string name);
}
