internal partial class EspIdfComponents
{
	/// <summary>
	/// How the values of a component makefile variable are edited: as plain values, or as include
	/// directories (relative ones in the variable itself, absolute ones in its extra variable).
	/// </summary>
	public enum VariableKind
	{
		Generic,
		IncludeDirectories,
	}
}
