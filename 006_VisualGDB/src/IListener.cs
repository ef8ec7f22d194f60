/// <summary>
/// Build-log host that attaches to a scan session, gets notified with a planner and remote files,
/// and detaches.
/// </summary>
internal interface IListener : IBuildLogHost
{
    void Attach(ScanSession session);
    void Notify(IScanPlanner planner, RemoteFileSet files);
    void Detach();
}
