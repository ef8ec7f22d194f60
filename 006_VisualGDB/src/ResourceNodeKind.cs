/// <summary>
/// What a referenced-item node of a CMake project tree (IResourceNode) stands for: an item that
/// the project holds itself (a), or one that it only refers to, such as a resource directory or
/// a referenced target (b).
/// </summary>
internal enum ResourceNodeKind
{
	a = 0,
	b = 1,
}
