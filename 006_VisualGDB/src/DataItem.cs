/// <summary>
/// A project tree node that can be dragged: hands out the model object it shows.
/// </summary>
public interface DataItem
{
	object ModelItem { get; }
}
