/// <summary>
/// Stands in for a library while it loads, labelled with its name plus (loading...), and refuses
/// every item passed to CanHandle.
/// </summary>
class LoadingPlaceholderNode : SourceItemBase
{
	public LoadingPlaceholderNode(ProjectContext2 project, LibraryInfo d) : base(project, false)
	{
		q = new ChildItemNode(d.UniqueID);
		bmp = d.a + " (loading...)";
		x_2 = ProjectHost2.ImageIndex.Package;
	}

	public override bool CanHandle(object a)
	{
		return false;
	}
}
