using MeldeTia.Tools;

/// <summary>
/// Lets the user pick a folder on a remote host through the remote file browser.
/// </summary>
public static class RemotePathResolver
{
    public class BrowseOptions
    {
        /// <summary>
        /// Passed back to the caller's handlers unchanged unless the browser clears it.
        /// </summary>
        public bool Handled;
    }

    /// <summary>
    /// Opens the remote browser in origPath (or the remote working directory) and returns the
    /// folder the user chose an entry in, or null when the user cancels. key names the host in
    /// the browser's title.
    /// </summary>
    public static string Resolve(MessageHandler handler, bool useLocalToolchain, string origPath, string key, BrowseOptions options)
    {
        string selected = RemoteFileDialog.BrowseForFile(handler, null, origPath, key, RemoteFileDialog.DialogMode.Open);
        if (selected == null)
            return null;
        return PathHelper.GetFilePath(selected.TrimEnd('/')) ?? selected;
    }
}
