/// <summary>
/// Kind of a source element. Values below 32 are the symbol kinds the code index reports (they
/// fit the 6-bit kind field of its records); the lexer's token and syntax-node kinds lie above
/// them. Typedef, Enum, Value and FunctionArgument are the script-facing names of symbol kinds.
/// </summary>
public enum LanguageTokenType
{
	None = 0,

	rstNamespace = 1,
	rstType = 2,
	rstStruct = 3,
	rstEnum = 4,
	rstEnumConstant = 5,
	rstTypedef = 6,
	rstClassTemplate = 7,
	rstFunction = 8,
	rstFunctionTemplate = 9,
	rstStaticFunction = 10,
	rstMethod = 11,
	rstStaticMethod = 12,
	rstVirtualMethod = 13,
	rstPureVirtualMethod = 14,
	rstConstructor = 15,
	rstVirtualDestructor = 16,
	rstImplicitMethod = 17,
	rstField = 18,
	rstStaticField = 19,
	rstGlobalVar = 20,
	rstLocalVar = 21,
	rstParameter = 22,
	rstTemplateTypeArg = 23,
	rstTemplateValueArg = 24,
	rstLabel = 25,
	rstMacro = 26,
	rstFirstClassFP = 27,
	rstFuncPtr = 28,
	rstFuncPtrField = 29,
	rstStaticFuncPtrField = 30,
	rstRootNamespace = 31,

	Typedef = rstTypedef,
	Enum = rstEnum,
	Value = rstEnumConstant,
	FunctionArgument = rstParameter,

	// Lexer tokens (leaves of a parsed source).
	Identifier = 64,
	Number,
	String,
	Character,
	Keyword,
	Operator,
	Comment,
	Preprocessor,
	Label,
	Register,
	Directive,
	Symbol,
	HexNumber,
	FloatNumber,
	Macro,

	// Syntax nodes that group tokens.
	Block = 96,
	Group,
	Expression,
	Statement,
	Declaration,
	List,
	Argument,
	Parameter,
	Section,
	Scope,

	// Index entries that are no symbol of their own.
	Unknown = 128,
	Reference,
}
