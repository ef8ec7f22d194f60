/// <summary>
/// Tracepoint item that takes a size summary text and selection changes.
/// </summary>
public interface ISizeSummaryView : ITracepointItem {
    void AttachSizeSummary(string summary);
    void OnSelectedChanged(bool selected);
}
