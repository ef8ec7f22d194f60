/// <summary>
/// Receives progress text with an optional numeric progress and reports abort requests.
/// </summary>
public interface IProgressReporter2
{
    void ReportProgress(string text, double? progress = null);

    bool AbortRequested
    {
        get;
    }
}
