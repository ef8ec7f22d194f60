namespace VelmeNex.WPF.FilesAndLists
{
    /// <summary>
    /// This interface can be implemented to perform path transformations in the BrowseButton and AutoPathTextBox elements.
    /// </summary>
    public interface IPathTransformer
    {
        /// <summary>
        /// Converts a path between the text box form and the browse button form; the direction is
        /// carried in the event arguments.
        /// </summary>
        void MapPath(MapPathEventArgs args);
        /// <summary>
        /// Converts a path between its absolute and relative forms.
        /// </summary>
        void RebasePath(RebasePathEventArgs args);
    }
}
