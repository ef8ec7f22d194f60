/// <summary>
/// One scan of the sync engine, which a listener (IListener) is attached to before it is told of
/// the planned files and detached from when the scan ends. No caller reads anything from it yet.
/// </summary>
internal class ScanSession
{
}
