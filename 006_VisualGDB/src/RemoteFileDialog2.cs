using System.Windows.Forms;

/// <summary>
/// The terminal window's download dialog: a file of the remote machine (browsed through the
/// terminal's command handler, starting in the shell's folder) and a folder of this computer to
/// download it to.
/// </summary>
public class RemoteFileDialog2 : SmarTTY.GUI.DownloadFileDialog
{
	public RemoteFileDialog2(MessageHandler commandHandler, string remoteDirectory, bool isDownloadOperation)
		: base(commandHandler, remoteDirectory, isDownloadOperation)
	{
	}

	/// <summary>The folder of this computer that the file goes to.</summary>
	public string LocalDirectory
	{
		get => CurrentDirectory;
		set => InitialDirectory = value;
	}

	/// <summary>The remote file chosen.</summary>
	public string SelectedPath => FileName;

	public DialogResult ShowModal() => ShowDialog();
}
