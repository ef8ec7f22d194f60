/// <summary>
/// How a reference uses the entity it names (the low bits of its TokenFlags): read, declared,
/// written, called, and so on.
/// </summary>
public enum ModifierKind
{
	/// <summary>A plain use (the value is read).</summary>
	Read = 0,
	Declaration = 1,
	Write = 2,
	FunctionCall = 3,
	AddressOf = 4,
	Cast = 5,
	/// <summary>A variable of the type is declared (the type is instantiated).</summary>
	Instantiation = 6,
	Sizeof = 7,
	/// <summary>The entity is used through an accessor (a property).</summary>
	Property = 8,
}
