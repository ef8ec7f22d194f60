/// <summary>
/// Where an entry of a target's reference list comes from: a target of the project that could
/// be referenced, a reference the target already has, or a name written in a property of the
/// CMake file.
/// </summary>
public enum ReferenceSource
{
	AvailableTarget,
	ExistingReference,
	PropertyToken,
}
