class ReferenceListNode : BuildRequest3
{
	public ReferenceListNode(ItemNode.KernelModuleItem project) : base(project)
	{
	}

	/// <summary>
	/// A fixed ID, so there is at most one reference list node per project.
	/// </summary>
	public string UniqueID => "<reflist>";
}
