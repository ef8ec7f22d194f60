/// <summary>
/// Wraps a command node and records itself in a registry, creating a new registry when none is
/// given; a null target makes the handle detached, with null Name and ToString.
/// </summary>
internal class ItemHandle
{
	public readonly CMakeNode.CommandNode Target;
	public readonly HandleRegistry Registry;

	public string Name
	{
		get { return Target?.ArgumentText; }
	}

	public bool IsDetached
	{
		get { return Target == null; }
	}

	public ItemHandle(CMakeNode.CommandNode target, HandleRegistry registry = null)
	{
		Registry = registry ?? new HandleRegistry();
		Target = target;
		Registry.Items.Add(this);
	}

	public override string ToString()
	{
		return Name;
	}
}
