/// <summary>
/// The commands the kernel host has registered with the IDE.
/// </summary>
internal class CommandRegistry
{
}
