class ModuleReferenceNode : BuildRequest3
{
	public readonly ItemNode.ReferenceItem2 Source;

	public ModuleReferenceNode(ItemNode.ReferenceItem2 project)
	{
		Source = project;
	}

	/// <summary>
	/// Shares the ID used by ReferenceListNode.
	/// </summary>
	public string UniqueID => "<reflist>";
}
