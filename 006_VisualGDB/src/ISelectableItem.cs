/// <summary>
/// A selected node of the project tree; Target is the model object the node shows, which a drop
/// target or selection action checks and works on.
/// </summary>
public interface ISelectableItem
{
	object Target { get; }
}
