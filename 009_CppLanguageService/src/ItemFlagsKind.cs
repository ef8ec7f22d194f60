/// <summary>
/// What a code completion suggestion is. The values are the parser's cursor kinds of the
/// declarations suggested (a keyword comes as a cursor of no declaration).
/// </summary>
public enum ItemFlagsKind
{
	None = 0,
	Class = 4,
	Enum = 5,
	Field = 6,
	EnumConstant = 7,
	Function = 8,
	Variable = 9,
	Parameter = 10,
	Typedef = 20,
	Method = 21,
	Namespace = 22,
	Constructor = 24,
	Destructor = 25,
	FunctionTemplate = 30,
	ClassTemplate = 31,
	Keyword = 71,
	MacroDefinition = 501,
}
