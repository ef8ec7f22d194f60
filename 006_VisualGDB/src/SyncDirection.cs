/// <summary>
/// Direction of a file transfer: Upload copies the local Target to the remote Destination,
/// Download copies the remote Destination to the local Target.
/// </summary>
public enum SyncDirection
{
    Upload,
    Download,
}
