using System;
using System.Windows.Forms;
using static VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories;

/// <summary>
/// The icons of a Linux kernel project's tree. Each ImageIndex value is the position of its image
/// in IconList, so the enum and Initialize must change together.
/// </summary>
internal class Icons : FileCategoryIcons
{
	public readonly TreeDescriptor TreeInfo;

	/// <summary>
	/// Each value is an index into IconList; a new value needs its image added at the same position
	/// in Initialize.
	/// </summary>
	public enum ImageIndex
	{
		VisualKernel,
		Project,
		Folder_Closed,
		Folder_Open,
		Folder_Filter_Closed,
		Folder_Filter_Open,
		Folder_Normal_Closed,
		Folder_Normal_Open,
		Folder_Packages_Closed,
		Folder_Packages_Open,
		Reference,
		File_Generic,
	}

	/// <summary>
	/// What the kernel project's tree is built from: NodeType is the type of its nodes.
	/// </summary>
	public struct TreeDescriptor
	{
		public Type NodeType;
	}

	/// <summary>
	/// File_Generic is the icon of file kinds that have no category of their own.
	/// </summary>
	public Icons(TreeDescriptor treeInfo) : base(typeof(ImageIndex), (int)ImageIndex.File_Generic)
	{
		TreeInfo = treeInfo;
	}

	/// <summary>
	/// The source file categories (and their icons) that the project's file nodes are sorted into.
	/// </summary>
	public SourceFileCategoryConfig UIContext => Sources;

	protected override void Initialize()
	{
		IconList.ColorDepth = ColorDepth.Depth32Bit;
		IconList.Images.Add(VisualGDB.ExternalProjectSubsystems.KernelProjectIcons.vkrnl16);
		IconList.Images.Add(VisualGDB.ExternalProjectSubsystems.KernelProjectIcons.vkrnl16);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.folder_closed1);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.folder_open1);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.folder_closed);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.folder_open);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.folder_closed1);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.folder_open1);
		IconList.Images.Add(VisualGDB.ExternalProjectSubsystems.KernelProjectIcons.pkgfolder_closed);
		IconList.Images.Add(VisualGDB.ExternalProjectSubsystems.KernelProjectIcons.pkgfolder_open);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.reference);
		IconList.Images.Add(VisualGDB.CMakeClient.CMakeIcons.file_generic);
	}
}
