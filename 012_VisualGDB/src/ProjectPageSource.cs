/// <summary>
/// Supplies the property pages of a project: those of the project itself, those of one
/// configuration (by name, or b_2 for a build configuration), and the node of extra properties the
/// project's browse object shows.
/// </summary>
internal interface ProjectPageSource
{
	ObjectMetadata CreateExtrasNode();

	PageEntry[] GetProjectPages();

	PageEntry[] GetConfigurationPages(string configurationName);

	PageEntry[] b_2(BuildConfiguration configuration);
}
