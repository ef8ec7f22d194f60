/// <summary>
/// The dispatch interface of the shell's link object; the link object's class declares every member it calls.
/// </summary>
public interface IShellLinkDual
{
}
