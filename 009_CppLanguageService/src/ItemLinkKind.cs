/// <summary>
/// How a code completion suggestion stands to other members of the same name.
/// </summary>
public enum ItemLinkKind
{
	None,
	/// <summary>A base class member that a member of the same name in a derived class hides.</summary>
	Hidden,
}
