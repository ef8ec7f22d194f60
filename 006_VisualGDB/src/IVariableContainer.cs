/// <summary>
/// The owner of pinned live variables: it reads their memory and holds their type information.
/// </summary>
public interface IVariableContainer
{
}
