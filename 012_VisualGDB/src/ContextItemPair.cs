/// <summary>An object (for instance an open document) together with the project item it belongs to, which may be null.</summary>
internal struct ContextItemPair<TContext, TItem>
{
	public readonly TContext Context;
	public readonly TItem Item;

	public ContextItemPair(TContext context, TItem item)
	{
		Context = context;
		Item = item;
	}
}
