using System.Xml.Serialization;

/// <summary>
/// The saved form of a node of a settings tree: a named value, or a group of them.
/// </summary>
[XmlInclude(typeof(ModelGroup))]
public abstract class ModelNode
{
	public string Name;

	/// <summary>A named group whose values are the saved forms of its children, in order.</summary>
	public class ModelGroup : ModelNode
	{
		public ModelNode[] Values;

		public override string ToString() => $"{Name}: {Values?.Length ?? 0} values";
	}

	public override string ToString() => Name;
}
