namespace VisualGDB.Backend.AdvancedProjectHelpers
{
	public partial class VirtualSourceFolder
	{
		/// <summary>
		/// The icons the project tree shows for the folder, closed and expanded: a plain virtual
		/// folder is a filter; derived folder types (CMake source groups) show their own.
		/// </summary>
		internal virtual global::ProjectHost.ImageIndex ClosedImage => global::ProjectHost.ImageIndex.Folder_Filter_Closed;
		internal virtual global::ProjectHost.ImageIndex OpenImage => global::ProjectHost.ImageIndex.Folder_Filter_Open;
	}
}
