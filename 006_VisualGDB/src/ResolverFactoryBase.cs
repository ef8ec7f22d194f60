/// <summary>
/// Makes the tree node of an item of a project's model. Each project kind derives its factory
/// and handles the item kinds it knows; the base knows none, so an item no factory handles gets
/// no node (null).
/// </summary>
internal abstract class ResolverFactoryBase
{
	public virtual BindResult Resolve(BindingRequest request, Target target)
	{
		return null;
	}
}
