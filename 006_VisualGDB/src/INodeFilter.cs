/// <summary>
/// Which functions a call tree report lists (e.g. the tree from the main function, or all
/// functions matching a name filter); the function list viewer passes it to the report as the
/// index of the node list it asks for.
/// </summary>
public interface INodeFilter
{
}
