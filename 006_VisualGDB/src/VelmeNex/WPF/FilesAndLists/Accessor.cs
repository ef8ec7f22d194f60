/*
 * Declares file and folder browse requests, the IFSAccessor that answers them with a path string,
 * a store of default directories keyed by UI element, and path transformation contracts.
 * AutoPathTransformationTypes is a flags enum: SubstituteSysrootAndVariables is 1 | 2 = 3, and
 * Default aliases SubstituteVariables, so it is 1.
 */
using System;
using System.Windows;

namespace VelmeNex.WPF.FilesAndLists
{
	public enum FileDialogType
	{
		Open, Save
	}

	[Flags]
	public enum AutoPathTransformationTypes
	{
		None = 0,
		SubstituteVariables = 1,
		SubstituteSysroot = 2,
		SubstituteSysrootAndVariables = 3,
		Default = SubstituteVariables,
	}


	public struct FileBrowseRequest
	{
		public string InitialDir;
		public string InitialValue;
		public string Title;
		public FileDialogType Type;
		public string Filter;
	}

	public struct FolderBrowseRequest
	{
		public string InitialValue;
		public string Title;
		public bool ShowNewFolderButton;
	}

	public interface IFSAccessor
	{
		string BrowseFile(FileBrowseRequest request);
		string BrowseFolder(FolderBrowseRequest request);
	}

	public interface IPersistentDirectoriesManager
	{
		string TryGetDefaultDirectory(FrameworkElement element);
		void SetDefaultDirectory(FrameworkElement element, string dir);
	}

	public enum PathMapDirection
	{
		BrowseToTextBox, TextBoxToBrowse
	}

	public interface IPathTransformer
	{
		/// <summary>
		/// Both methods return void, so any result has to come back through the args object or side
		/// effects.
		/// </summary>
		void MapPath(MapPathEventArgs args);
		void RebasePath(RebasePathEventArgs args);
	}


	public enum RelativePathTransformDirection
	{
		AbsoluteToRelative, RelativeToAbsolute
	}

	public enum SimpleNumberEditorFormat
	{
		Decimal = 0,
		/// <summary>
		/// The values are pinned, so 0 selects decimal and 1 selects hex with a prefix, whatever
		/// the member order.
		/// </summary>
		HexWithPrefix = 1,
	}
}
