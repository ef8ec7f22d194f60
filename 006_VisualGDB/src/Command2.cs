/// <summary>
/// The statement of another file (a BSP's original definition) that an editable statement was
/// taken over from. Every statement kind of the project reports none (null) for its own
/// statements; the statement selectors only return statements without one.
/// </summary>
public abstract class Command2
{
}
