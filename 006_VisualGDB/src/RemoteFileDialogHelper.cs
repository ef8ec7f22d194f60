using System.ComponentModel;

/// <summary>
/// Designer component that opens the remote file browser for a terminal window: the browser
/// lists the remote file system through the commands the window runs on its connection
/// (CommandRequested), starting in InitialDirectory.
/// </summary>
public class RemoteFileDialogHelper : Component
{
	public RemoteFileDialogHelper()
	{
	}

	public RemoteFileDialogHelper(IContainer container)
	{
		container?.Add(this);
	}

	/// <summary>Caption naming the remote machine; "Remote Host" when null.</summary>
	public string Title { get; set; }

	public string InitialDirectory { get; set; }

	/// <summary>File type filter in the Windows dialog form ("Text files|*.txt"); the remote browser lists all files.</summary>
	public string Filter { get; set; }

	/// <summary>Runs a command on the remote machine for the browser.</summary>
	public event MessageHandler CommandRequested;

	/// <summary>The path of the chosen remote file, or null when the browser was cancelled.</summary>
	public string BrowseForFile()
	{
		return RemoteFileDialog.BrowseForFile(CommandRequested, null, InitialDirectory, Title, RemoteFileDialog.DialogMode.Open, false);
	}
}
