using static VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories;

/// <summary>
/// The "Configuration Files" folder under a BSP, framework or test-framework target: the
/// configuration files the configuration lists (ConfigurationBase.ConfigFiles), one child each.
/// </summary>
internal class ConfigurationNode : SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FilterCategoryNode
{
	public const string FolderName = "Configuration Files";

	/// <summary>The files listed in the folder; never null.</summary>
	public readonly SourceFileEntry2[] Files;

	public ConfigurationNode(ProjectModel.BuildTarget target, SourceFileEntry2[] files)
		: base(new SourceFileCategory { FilterName = FolderName, ItemTypeName = "File" }, target)
	{
		Files = files ?? new SourceFileEntry2[0];
		Items.AddRange(Files);
	}
}
