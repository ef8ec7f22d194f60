namespace SmarTTY.GUI.Backend
{
	/// <summary>
	/// Lets the user pick a file on the session's machine, browsing its folders through the
	/// session's command handler; starts in CurrentDirectory, or else in the initial folder.
	/// </summary>
	public class RemoteOpenFileDialog
	{
		MessageHandler _CommandHandler;
		string _InitialDirectory;

		/// <summary>The folder the dialog opens in; null for the initial folder.</summary>
		public string CurrentDirectory { get; set; }

		/// <summary>The machine named in the title; null for "Remote Host".</summary>
		public string Caption { get; set; }

		public void SetInitialDir(string directory)
		{
			_InitialDirectory = directory;
		}

		public void SetAsyncCommandHandler(MessageHandler handler)
		{
			_CommandHandler = handler;
		}

		/// <summary>Shows the dialog; the chosen file's full path, or null when it was cancelled.</summary>
		public string OpenDialog()
		{
			if (_CommandHandler == null)
				throw new System.InvalidOperationException("The remote file dialog has no session to browse");
			string directory = string.IsNullOrEmpty(CurrentDirectory) ? _InitialDirectory : CurrentDirectory;
			return RemoteFileDialog.BrowseForFile(_CommandHandler, null, directory, Caption);
		}
	}
}
