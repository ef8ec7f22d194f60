namespace VelmeNex.WPF.FilesAndLists {
    /// <summary>
    /// An instance of this interface is used to show an interactive file browse dialog.
    /// </summary>
    public interface IFSAccessor
    {
        /// <summary>
        /// Shows a dialog for browsing for files on disk.
        /// </summary>
        /// <param name="request">Browse settings.</param>
        /// <returns>The path the user has selected or null if cancelled.</returns>
        string BrowseFile(FileBrowseRequest request);


        /// <summary>
        /// Shows a dialog for browsing for folders on disk.
        /// </summary>
        /// <param name="request">Browse settings.</param>
        /// <returns>The path the user has selected or null if cancelled.</returns>
        string BrowseFolder(FolderBrowseRequest request);
    }
}
