/*
 * Implements IFSAccessor for the local machine by showing standard Windows file and folder dialogs
 * and returning the chosen path, or null on cancel. File requests choose an open or save dialog
 * from request.Type. Folder requests use the Windows Forms folder browser. A shared instance is
 * kept in the static Instance field.
 */
using Microsoft.Win32;
using System.IO;

namespace VelmeNex.WPF.FilesAndLists
{
    public class LocalFSAccessor : IFSAccessor
    {
        public static LocalFSAccessor Instance = new LocalFSAccessor();

        public string BrowseFile(FileBrowseRequest request)
        {
            // Any Type other than Open falls through to the save dialog.
            if (request.Type == FileBrowseMode.Open)
            {
                var dlg = new OpenFileDialog
                {
                    Title = request.Title,
                    Filter = request.Filter,
                    InitialDirectory = request.InitialDir,
                    FileName = request.InitialValue,
                };

                // A given initial value is split so the dialog opens in its folder with only the
                // name filled in, overriding InitialDir. For example, C:\src\a.c gives directory
                // C:\src and name a.c. If splitting throws on a malformed path, the initializer's
                // values stay.
                if (!string.IsNullOrEmpty(request.InitialValue))
                {
                    try
                    {
                        dlg.InitialDirectory = System.IO.Path.GetDirectoryName(request.InitialValue);
                        dlg.FileName = System.IO.Path.GetFileName(request.InitialValue);
                    }
                    catch
                    {
                    }
                }
                // ShowDialog returns bool?, so false and null both count as a cancel.
                if (dlg.ShowDialog() != true)
                    return null;
                return dlg.FileName;
            }
            else
            {
                // Unlike the open branch, InitialValue is passed as the file name without being
                // split.
                var dlg = new SaveFileDialog
                {
                    Title = request.Title,
                    Filter = request.Filter,
                    InitialDirectory = request.InitialDir,
                    FileName = request.InitialValue,
                };

                if (dlg.ShowDialog() != true)
                    return null;
                return dlg.FileName;
            }
        }

        public string BrowseFolder(FolderBrowseRequest request)
        {
            // A relative initial folder is made absolute against the process's current directory.
            // A path that GetFullPath rejects leaves initial null, so the browser opens without a
            // selection.
            string initial = null;
            try
            {
                if (request.InitialValue != null)
                    initial = System.IO.Path.GetFullPath(request.InitialValue);
            }
            catch
            {
            }

            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = request.Title,
                ShowNewFolderButton = request.ShowNewFolderButton,
                SelectedPath = initial,
            };

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return null;
            return dialog.SelectedPath;
        }
    }
}
