/// <summary>
/// A node of a CMake project tree that stands for a referenced item (a resource directory, a
/// target reference): what kind of node it is, its description and whether it exists only in the
/// tree.
/// </summary>
internal interface IResourceNode
{
	ResourceNodeKind NodeKind { get; }

	string Description { get; }

	bool IsVirtual { get; }
}
