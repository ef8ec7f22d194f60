/// <summary>
/// Runnable statement over a source text range, with start, stop and pause.
/// </summary>
public interface IDeviceRunner : StatementBase
{
    TextRange Source
    {
        get;
    }

    void Start();

    void Stop();

    void Pause();
}
