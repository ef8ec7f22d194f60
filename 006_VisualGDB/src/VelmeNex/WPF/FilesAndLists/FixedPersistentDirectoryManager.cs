using System.Windows;

namespace VelmeNex.WPF.FilesAndLists
{
	/// <summary>
	/// Makes the file and folder pickers of a window start in one given directory (e.g. the
	/// project's source directory) whatever was browsed before: the directory a picker remembers
	/// is kept only while the window is open.
	/// </summary>
	public class FixedPersistentDirectoryManager : IPersistentDirectoriesManager
	{
		readonly string _Directory;
		string _LastDirectory;

		public FixedPersistentDirectoryManager(string directory)
		{
			_Directory = directory;
		}

		public string TryGetDefaultDirectory(FrameworkElement element) => _LastDirectory ?? _Directory;

		public void SetDefaultDirectory(FrameworkElement element, string dir)
		{
			_LastDirectory = dir;
		}

		/// <summary>
		/// Puts a manager starting in directory into the resources, under the key the pickers look
		/// for.
		/// </summary>
		public static void Register(ResourceDictionary resources, string directory)
		{
			resources[ModelTransformerKeys.PersistentDirectoriesManager] = new FixedPersistentDirectoryManager(directory);
		}
	}
}
