/// <summary>
/// How a symbol lookup identifies its entity and which of its places it is after. Odd values
/// carry a global (solution-wide) id; the low four bits of a definition are 5.
/// </summary>
public enum SymbolSourceKind
{
	/// <summary>By the entity's unique id.</summary>
	ById = 1,
	/// <summary>A declaration of the entity.</summary>
	Declaration = 3,
	/// <summary>The definition of the entity.</summary>
	Definition = 5,
	/// <summary>By the lookup key that advanced searches use.</summary>
	ByLookupKey = 7,
}
