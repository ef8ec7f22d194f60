/// <summary>
/// What a reference does with the memory of the entity it names (bits 4 to 6 of its TokenFlags).
/// </summary>
public enum ReferenceKind
{
	None = 0,
	/// <summary>A temporary object of the type is made.</summary>
	Temporary = 1,
	/// <summary>The entity is reached through an accessor (a property).</summary>
	Property = 2,
	/// <summary>The object is allocated (new).</summary>
	Allocation = 3,
	/// <summary>The object is freed (delete).</summary>
	Deallocation = 4,
}
