namespace VisualGDBExpressions
{
	/// <summary>
	/// The access of a class member that an expression names.
	/// </summary>
	public enum AccessType
	{
		Invalid,
		Unspecified,
		Public,
		Protected,
		Private,
		Final,
	}
}
