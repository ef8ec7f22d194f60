/// <summary>
/// The access of a class member a code completion suggestion names.
/// </summary>
public enum ScopeKind
{
	Public,
	Protected,
	Private,
}
