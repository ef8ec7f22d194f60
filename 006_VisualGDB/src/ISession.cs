/// <summary>
/// Disposable session: Configure takes a settings string, TryConnect reports success, and IsReady
/// reports readiness.
/// </summary>
public interface ISession : System.IDisposable {
    void Configure(string settings);
    bool TryConnect();
    bool IsConnected {
        get;
    }
    bool IsReady {
        get;
    }
}
