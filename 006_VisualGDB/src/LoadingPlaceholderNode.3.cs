class LoadingPlaceholderNode : xe1
{
	public LoadingPlaceholderNode(ProjectHost host, ci library) : base(host, false)
	{
		// Uses the library's unique ID as the node path, so the real node can match it later.
		this.i = new ProjectPath(library.UniqueID);
		this.p = library.a + " (loading...)";
		l_2 = Images.ImageIndex.Package;
	}

	/// <summary>
	/// Always false: a placeholder cannot be run.
	/// </summary>
	public override bool CanExecute(object obj)
	{
		return false;
	}
}
