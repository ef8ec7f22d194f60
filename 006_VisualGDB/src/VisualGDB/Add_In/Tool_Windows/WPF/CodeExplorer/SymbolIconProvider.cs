/*
 * Maps each language token kind to one of a few icon groups with a single switch. Many kinds share
 * a group, and any kind not listed falls back to GlobalSymbolIcon.None.
 */
namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// The icon Code Explorer shows for a kind of C/C++ symbol.
	/// </summary>
	public static class SymbolIconProvider
	{
		public static GlobalSymbolIcon ToGlobalSymbolIcon(LanguageTokenType type)
		{
			switch (type)
			{
				// All template-related kinds, including template arguments, get the template icon
				// rather than a type or method icon.
				case LanguageTokenType.rstClassTemplate:
				case LanguageTokenType.rstFunctionTemplate:
				case LanguageTokenType.rstTemplateTypeArg:
				case LanguageTokenType.rstTemplateValueArg:
					return GlobalSymbolIcon.Template;
				// Every variable-like kind gets the field icon, including locals, parameters and
				// function-pointer fields.
				case LanguageTokenType.rstField:
				case LanguageTokenType.rstStaticField:
				case LanguageTokenType.rstFuncPtrField:
				case LanguageTokenType.rstStaticFuncPtrField:
				case LanguageTokenType.rstGlobalVar:
				case LanguageTokenType.rstLocalVar:
				case LanguageTokenType.rstParameter:
					return GlobalSymbolIcon.Field;
				// Callable kinds get the method icon. So rstFuncPtrField shows as a field, while
				// rstFuncPtr shows as a method.
				case LanguageTokenType.rstFunction:
				case LanguageTokenType.rstStaticFunction:
				case LanguageTokenType.rstMethod:
				case LanguageTokenType.rstStaticMethod:
				case LanguageTokenType.rstVirtualMethod:
				case LanguageTokenType.rstPureVirtualMethod:
				case LanguageTokenType.rstConstructor:
				case LanguageTokenType.rstVirtualDestructor:
				case LanguageTokenType.rstImplicitMethod:
				case LanguageTokenType.rstFirstClassFP:
				case LanguageTokenType.rstFuncPtr:
					return GlobalSymbolIcon.Method;
				// Plain types, structs and enums share one icon; typedefs get their own.
				case LanguageTokenType.rstType:
				case LanguageTokenType.rstStruct:
				case LanguageTokenType.rstEnum:
					return GlobalSymbolIcon.Type;
				case LanguageTokenType.rstTypedef:
					return GlobalSymbolIcon.Typedef;
				case LanguageTokenType.rstEnumConstant:
					return GlobalSymbolIcon.Constant;
				case LanguageTokenType.rstMacro:
					return GlobalSymbolIcon.PreprocessorMacro;
				case LanguageTokenType.rstNamespace:
				case LanguageTokenType.rstRootNamespace:
					return GlobalSymbolIcon.Namespace;
				// Labels use the code block icon.
				case LanguageTokenType.rstLabel:
					return GlobalSymbolIcon.CodeBlock;
				// Any kind not listed above shows no icon.
				default:
					return GlobalSymbolIcon.None;
			}
		}
	}
}
