/// <summary>
/// An item that says where it goes among its siblings; items without an order count as 0, and lower
/// values come first.
/// </summary>
public interface IOrderedEntity
{
	int? Order { get; }
}
