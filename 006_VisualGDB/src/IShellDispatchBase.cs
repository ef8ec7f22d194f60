/// <summary>
/// The base of the shell's dispatch interface; the derived interface declares every member it calls.
/// </summary>
public interface IShellDispatchBase
{
}
