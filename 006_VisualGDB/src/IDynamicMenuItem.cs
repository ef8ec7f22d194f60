/// <summary>
/// An entry of a menu whose items are made at run time (such as the debugger setups of a
/// project): the name its package-side callers use for a <see cref="CommandDescriptor"/>; its
/// ToString is the menu text and Start runs it.
/// </summary>
public interface IDynamicMenuItem : CommandDescriptor
{
}
