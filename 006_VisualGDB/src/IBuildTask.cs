/// <summary>
/// Reports a build task's progress as text or done-of-total counts, tracks its stage and skipped
/// tasks, logs lines, and exposes abort state and event.
/// </summary>
public interface IBuildTask : IGuiDispatcher
{
    void ReportTaskProgress(string text = null);
    void ReportTaskProgress(long done, long total, string text = null);
    int CurrentStage
    {
        get;
        set;
    }
    void SkipCurrentTask();
    void ReportTaskCompletion(bool succeeded);
    void FlagTaskAsSkipped(int index);
    void AppendLogLine(string line);
    bool IsAborted
    {
        get;
    }
    event System.Threading.ThreadStart Aborted;
    bool ThrowIfCanceled
    {
        get;
        set;
    }
}
