/// <summary>
/// What an unresolved name is used as, as the engine reports it in the low six bits of an
/// annotation's options. Only Variable through Constructor get a "create from usage" action.
/// </summary>
public enum UsageKind
{
	None = 0,
	Variable = 1,
	Field = 2,
	Function = 3,
	Method = 4,
	Constructor = 5,
}
