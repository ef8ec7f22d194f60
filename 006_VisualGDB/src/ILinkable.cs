/// <summary>
/// A project item that the user can place in a virtual folder of the tree; a folder lists its items
/// by TargetKey.
/// </summary>
public interface ILinkable
{
	string TargetKey { get; }
}
