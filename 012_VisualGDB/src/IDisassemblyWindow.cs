/// <summary>
/// Opens the IDE's disassembly window for a code location.
/// </summary>
public interface IDisassemblyWindow
{
}
