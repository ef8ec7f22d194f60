using System;

/// <summary>
/// The smart terminal as the terminal program's tabs use it: its events under the names the
/// program knows them by, its current folder, and requests to open a file it shows.
/// </summary>
public partial class SmartTerminal
{
	/// <summary>A file the user asked to open from the terminal, with the place in it when known.</summary>
	public class FileOpenRequest : EventArgs
	{
		public string FileName;
		public int? Line;
		public int? Column;
	}

	/// <summary>Raised when the user asks to open a file the terminal shows (such as by clicking a link to it).</summary>
	public event EventHandler<FileOpenRequest> FileOpenRequested;

	/// <summary>Asks the window to open the file (a path of the remote machine), at a line and column when given.</summary>
	public void RequestFileOpen(string fileName, int? line = null, int? column = null)
	{
		if (string.IsNullOrEmpty(fileName))
			return;
		if (!fileName.StartsWith("/") && !fileName.StartsWith("~"))
			fileName = (CurrentDirectory ?? "").TrimEnd('/') + "/" + fileName;
		FileOpenRequested?.Invoke(this, new FileOpenRequest { FileName = fileName, Line = line, Column = column });
	}

	/// <summary>Ctrl+D at the prompt; the same as EndRequested.</summary>
	public event EventHandler CtrlDPressed
	{
		add => EndRequested += value;
		remove => EndRequested -= value;
	}

	/// <summary>The same as PopupRequested.</summary>
	public event EventHandler<PopupRequest> VirtualTerminalPopupRequested
	{
		add => PopupRequested += value;
		remove => PopupRequested -= value;
	}

	/// <summary>The same as DirectoryChanged.</summary>
	public event Action<string> WorkingDirectoryChanged
	{
		add => DirectoryChanged += value;
		remove => DirectoryChanged -= value;
	}

	/// <summary>The folder commands run in; the same as CurrentDirectory.</summary>
	public string WorkingDirectory => CurrentDirectory;

	public string GetCurrentVirtualDir() => CurrentDirectory;

	/// <summary>How the commands typed at the prompt run: through the user's login shell, so its paths and aliases apply.</summary>
	SshConnectionWorker.ChannelKind ShellChannelType => SshConnectionWorker.ChannelKind.Shell;

	/// <summary>Gives the terminal the keyboard focus, so that typing goes to its prompt.</summary>
	public void FocusToHiddenEditControl() => Focus();
}
