/// <summary>
/// Tool windows that other components may ask the debugger host for by kind.
/// </summary>
public enum AuxiliaryWindowType
{
	LiveWatch,
	Disassembly,
	CodeExplorer,
}
