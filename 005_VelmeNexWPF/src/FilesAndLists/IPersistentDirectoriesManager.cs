using System.Windows;

namespace VelmeNex.WPF.FilesAndLists {
    /// <summary>
    /// An instance of this interface is used to store the last browsed directories.
    /// </summary>
    public interface IPersistentDirectoriesManager
    {
        /// <summary>
        /// Returns the last path that was browsed for the specific frameworkElement.
        /// </summary>
        /// <param name="element">Identifier of the destination control.</param>
        /// <returns>The last directory that was browsed for.</returns>
        string TryGetDefaultDirectory(FrameworkElement element);

        /// <summary>
        /// Sets the last path that was browsed for the specific frameworkElement.
        /// </summary>
        /// <param name="element">Identifier of the destination control.</param>
        /// <param name="dir">Last path that was browsed for.</param>
        void SetDefaultDirectory(FrameworkElement element, string dir);
    }
}
