class ReferenceListNode : BuildRequest3
{
	public readonly ItemNode.KernelModuleItem Source;

	public ReferenceListNode(ItemNode.KernelModuleItem project)
	{
		Source = project;
	}

	/// <summary>
	/// A fixed ID, so there is at most one reference list node per project.
	/// </summary>
	public string UniqueID => "<reflist>";
}
