using System;
using System.Windows.Forms;

/// <summary>
/// Lets the user pick a folder (the wizards' "browse for location" button): starts in the
/// selected path and, when the user confirms, gives the folder chosen.
/// </summary>
internal class FolderPicker : IDisposable
{
	readonly IWin32Window _Owner;
	readonly FolderBrowserDialog _Dialog = new FolderBrowserDialog { ShowNewFolderButton = true };

	/// <summary>A null owner shows the dialog over the active window.</summary>
	public FolderPicker(IWin32Window owner)
	{
		_Owner = owner;
	}

	public void SetSelectedPath(string path)
	{
		_Dialog.SelectedPath = path ?? "";
	}

	public string GetSelectedPath()
	{
		return _Dialog.SelectedPath;
	}

	public DialogResult ShowModal()
	{
		return _Owner != null ? _Dialog.ShowDialog(_Owner) : _Dialog.ShowDialog();
	}

	public void Dispose()
	{
		_Dialog.Dispose();
	}
}
