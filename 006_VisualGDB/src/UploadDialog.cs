using System.Windows.Forms;

/// <summary>
/// The terminal window's upload dialog: a file of this computer and a folder of the remote
/// machine (browsed through the terminal's command handler) to upload it to.
/// </summary>
public class UploadDialog : SmarTTY.GUI.CommonFileDialog
{
	public UploadDialog(MessageHandler commandHandler)
		: base(commandHandler)
	{
	}

	/// <summary>The remote folder that the file goes to.</summary>
	public string RemoteDirectory
	{
		get => CurrentDirectory;
		set => InitialDirectory = value;
	}

	/// <summary>The local file chosen.</summary>
	public string LocalPath => FileName;

	public DialogResult ShowModal() => ShowDialog();
}
