using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;

namespace VelmeNex.WPF.FilesAndLists {
    /// <summary>
    /// All parameters required for a file browse operation.
    /// </summary>
    public struct FileBrowseRequest
    {
        /// <summary>
        /// Initial directory to show.
        /// </summary>
        public string InitialDir;

        /// <summary>
        /// Initial value of the file dialog.
        /// </summary>
        public string InitialValue;

        /// <summary>
        /// Browse dialog title.
        /// </summary>
        public string Title;

        /// <summary>
        /// Browse type.
        /// </summary>
        public FileDialogType Type;

        /// <summary>
        /// Filter in the same format as the SaveFileDialog/OpenFileDialog use.
        /// </summary>
        public string Filter;
    }

    /// <summary>
    /// Selects whether the browse operation shows an open dialog or a save dialog. Open is the
    /// first member and so the value of a request whose Type was never set.
    /// </summary>
    public enum FileDialogType
    {
        /// <summary>
        /// Picks an existing file to read.
        /// </summary>
        Open,
        /// <summary>
        /// Picks a file name to write; the chosen file need not exist yet.
        /// </summary>
        Save
    }

    /// <summary>
    /// All parameters required for a folder browse operation.
    /// </summary>
    public struct FolderBrowseRequest
    {
        /// <summary>
        /// Initial value of the file dialog.
        /// </summary>
        public string InitialValue;
        
        /// <summary>
        /// Browse dialog title.
        /// </summary>
        public string Title;

        /// <summary>
        /// If set to true, the browse dialog will display a button for creating a new folder.
        /// </summary>
        public bool ShowNewFolderButton;
    }
}
