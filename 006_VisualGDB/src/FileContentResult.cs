/// <summary>
/// The contents of a remote file as read for an editor, with the file's modification time (a
/// FILETIME), which tells the client which version of the file it got.
/// </summary>
public class FileContentResult
{
	public byte[] Contents;
	public ulong LastModified;

	public override string ToString() => (Contents?.Length ?? 0) + " bytes";
}
