/// <summary>
/// A disposable connection contract: try to open, send text, close, and report whether it is open.
/// </summary>
public interface IConnection : System.IDisposable {
    bool TryOpen();
    void Send(string text);
    void Close();
    bool IsOpen
    {
        get;
    }
}
