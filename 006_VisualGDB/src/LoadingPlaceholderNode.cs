/*
 * Stands in for a utility target in the tree while it loads: it shows the target's name plus
 * "(loading...)" and never matches a source.
 */
using CMakeIcons = ProjectHost;
internal class LoadingPlaceholderNode : SourceItemBase
{
	public LoadingPlaceholderNode(EspIdfProject project, UtilityTarget target) : base(project, false)
	{
		ItemPath = new FilePath(target.UniqueID);
		ShortName = target.Name + " (loading...)";
		Metadata = CMakeIcons.ImageIndex.Package;
	}

	public override bool MatchesSource(object context) => false;
}
