/// <summary>
/// Sink that writes strings.
/// </summary>
public interface IWriter
{
    void Write(string text);
}
