/// <summary>
/// The object a property grid shows, with the class and component names shown above the grid.
/// Without explicit names the class name is the object's type name and the component name is
/// empty.
/// </summary>
public class ObjectMetadata
{
	public object ObjectType;

	private string _ClassName;
	private string _ComponentName;

	public string ClassName
	{
		get { return _ClassName ?? ObjectType?.GetType().Name; }
		set { _ClassName = value; }
	}

	public string ComponentName
	{
		get { return _ComponentName ?? ""; }
		set { _ComponentName = value; }
	}
}
