/// <summary>
/// Follows a pipe: its creation, text received from each source, and its closing with an optional
/// exit code.
/// </summary>
public interface IPipeEventListener
{
    void PipeCreated(ISession session);
    void TextReceived(string text, ReceiveSource source);
    void PipeClosed(int? exitCode);
}
