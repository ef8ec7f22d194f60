using System.IO;
using static VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories;

/// <summary>
/// The folder under an executable target whose host is a FileConfiguration2: it shows the file that
/// configuration names (the target's linker script) as a single reference child.
/// </summary>
internal class SubsystemNode : SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FilterCategoryNode
{
	public const string FolderName = "Linker Script";

	/// <summary>The target whose file the folder shows.</summary>
	public readonly ProjectModel.BuildTarget Owner;
	public readonly ProjectConfigurations.FileConfiguration2 Configuration;

	public SubsystemNode(ProjectModel.BuildTarget owner, ProjectModel.BuildTarget target, ProjectConfigurations.FileConfiguration2 configuration)
		: base(new SourceFileCategory { FilterName = FolderName, ItemTypeName = "File" }, target)
	{
		Owner = owner;
		Configuration = configuration;
		// Without a file name the folder stays empty; the file need not exist yet.
		if (!string.IsNullOrEmpty(configuration?.FileName))
			Items.Add(new ProjectReference(Path.GetFileName(configuration.FileName), configuration.FileName, owner));
	}
}
