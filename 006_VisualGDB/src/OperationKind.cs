/// <summary>
/// What a transform of an operation does. A constant transform replaces the value with a fixed
/// one.
/// </summary>
public enum OperationKind
{
	Constant,
}
