/// <summary>
/// The terminal window's folder transfer: a whole folder copied to the remote machine
/// (toRemote) or from it over the session, in a window of its own.
/// </summary>
public class DirectoryTransferForm : SmarTTY.GUI.DirectoryTransferWindow
{
	public DirectoryTransferForm(SshConnectionWorker session, bool toRemote)
		: base(session, toRemote)
	{
	}

	/// <summary>The folder of this computer that is copied (or copied to).</summary>
	public string LocalDirectory
	{
		get => GetLocalDirectory();
		set => SetLocalDirectory(value);
	}
}
