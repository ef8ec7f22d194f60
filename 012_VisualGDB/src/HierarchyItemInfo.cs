using System;
using System.Windows.Forms;

/// <summary>
/// The project behind a project hierarchy of the add-in, as the solution events, the project
/// context tracker and the hierarchy itself see it.
/// </summary>
internal interface HierarchyItemInfo
{
	/// <summary>The handle the build and debug code use for the project, or null if it has none.</summary>
	ProjectHandle GetProjectHandle();

	/// <summary>The full path of the project file.</summary>
	string GetProjectFile();

	Guid GetProjectGuid();

	/// <summary>The root item of the project tree that the hierarchy shows.</summary>
	ProjectItem2 GetRootItem();

	/// <summary>The icons the items of the project tree index into.</summary>
	ImageList GetImageList();

	/// <summary>Copies the files of a project whose sources live on another machine; null for local projects.</summary>
	IRemoteFileAccessManager GetRemoteFileAccessManager();

	/// <summary>The type of the project's property pages object (the project designer), or null if it has none.</summary>
	Type GetPropertyPageType();

	ProjectLoadStatus GetLoadStatus();

	/// <summary>The project's build configurations.</summary>
	ConfigurationManager2 k2_2();

	/// <summary>Opens the project's settings for the given configuration.</summary>
	void o_6(BuildConfiguration configuration);

	/// <summary>Raised, on any thread, whenever GetLoadStatus would return something new.</summary>
	event EventHandler LoadStatusChanged;
}
