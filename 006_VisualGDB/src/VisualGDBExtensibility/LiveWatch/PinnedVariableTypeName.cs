namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// A type name; default means it is not known.
	/// </summary>
	public struct PinnedVariableTypeName
	{
		public string Name;

		public override string ToString() => Name;
	}
}
