/*
 * Implements IFSAccessor on the local machine with the standard file and folder dialogs, returning
 * the chosen path, or null when a dialog is not confirmed.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace VelmeNex.WPF.FilesAndLists
{
	public class LocalFSAccessor : IFSAccessor
	{
		public static LocalFSAccessor Instance = new LocalFSAccessor();

		public string BrowseFile(FileBrowseRequest request)
		{
			// Any Type other than Open shows a save dialog.
			if (request.Type == FileDialogType.Open)
			{
				var dlg = new OpenFileDialog
				{
					Title = request.Title,
					Filter = request.Filter,
					InitialDirectory = request.InitialDir,
					FileName = request.InitialValue
				};
				// For Open, a non-empty initial value is split into folder and file name so the
				// dialog starts in that folder; if splitting throws, the values set above stay.
				if (!string.IsNullOrEmpty(request.InitialValue))
				{
					try
					{
						dlg.InitialDirectory = Path.GetDirectoryName(request.InitialValue);
						dlg.FileName = Path.GetFileName(request.InitialValue);
					}
					catch { }
				}

				if (dlg.ShowDialog() != true)
					return null;
				return dlg.FileName;
			}
			else
			{
				var dlg = new SaveFileDialog
				{
					Title = request.Title,
					Filter = request.Filter,
					InitialDirectory = request.InitialDir,
					FileName = request.InitialValue
				};
				if (dlg.ShowDialog() != true)
					return null;
				return dlg.FileName;
			}
		}
		public string BrowseFolder(FolderBrowseRequest request)
		{
			// A relative initial value is made absolute against the current directory; if that
			// throws, the dialog opens with no selected path.
			string initialDir = null;
			try
			{
				if (request.InitialValue != null)
					initialDir = Path.GetFullPath(request.InitialValue);
			}
			catch { }

			var fbd = new System.Windows.Forms.FolderBrowserDialog() { Description = request.Title, ShowNewFolderButton = request.ShowNewFolderButton, SelectedPath = initialDir };
			if (fbd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return null;
			return fbd.SelectedPath;
		}
	}
}
