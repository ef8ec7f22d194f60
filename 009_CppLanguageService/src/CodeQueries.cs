/// <summary>
/// Questions about symbol kinds, relation kinds and reference flags that the code jumps, the code
/// map and the find-references results ask.
/// </summary>
internal static class CodeQueries
{
	/// <summary>True for functions, methods, constructors, destructors and operators.</summary>
	public static bool IsFunctionKind(SymbolKind kind)
	{
		switch (kind)
		{
			case SymbolKind.Function:
			case SymbolKind.Method:
			case SymbolKind.StaticMethod:
			case SymbolKind.VirtualMethod:
			case SymbolKind.OverrideMethod:
			case SymbolKind.AbstractMethod:
			case SymbolKind.Constructor:
			case SymbolKind.Destructor:
			case SymbolKind.Operator:
			case SymbolKind.ConversionOperator:
			case SymbolKind.FunctionTemplate:
				return true;
			default:
				return false;
		}
	}

	/// <summary>True for classes, structs and unions (types that have members).</summary>
	public static bool IsClassKind(SymbolKind kind)
	{
		switch (kind)
		{
			case SymbolKind.Class:
			case SymbolKind.Struct:
			case SymbolKind.Union:
			case SymbolKind.ClassTemplate:
			case SymbolKind.StructTemplate:
				return true;
			default:
				return false;
		}
	}

	/// <summary>True for every kind of type: classes, enums, typedefs and type parameters.</summary>
	public static bool IsType(SymbolKind kind)
	{
		switch (kind)
		{
			case SymbolKind.Enum:
			case SymbolKind.Typedef:
			case SymbolKind.TypeAlias:
			case SymbolKind.TemplateTypeParameter:
			case SymbolKind.Builtin:
				return true;
			default:
				return IsClassKind(kind);
		}
	}

	/// <summary>True for variables, fields and parameters.</summary>
	public static bool IsVariableKind(SymbolKind kind)
	{
		switch (kind)
		{
			case SymbolKind.Variable:
			case SymbolKind.GlobalVariable:
			case SymbolKind.LocalVariable:
			case SymbolKind.StaticVariable:
			case SymbolKind.StaticLocalVariable:
			case SymbolKind.ThreadLocalVariable:
			case SymbolKind.ExternVariable:
			case SymbolKind.ReferenceVariable:
			case SymbolKind.Field:
			case SymbolKind.MemberVariable:
			case SymbolKind.StaticField:
			case SymbolKind.BitField:
			case SymbolKind.Parameter:
			case SymbolKind.Constant:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// True for a variable that can hold the address of a function (its assignments are the
	/// "implementations" the code jumps show); the engine reports such variables as variables, so
	/// every variable kind qualifies.
	/// </summary>
	public static bool IsFunctionPointerVariable(SymbolKind kind)
	{
		return IsVariableKind(kind);
	}

	public static bool IsEnumeration(SymbolKind kind)
	{
		return kind == SymbolKind.Enum;
	}

	/// <summary>True for relations that are followed both ways (calls, overrides, base types).</summary>
	public static bool HasReverseRelation(CodeMapRelationKind kind)
	{
		switch (kind & ~CodeMapRelationKind.Reverse)
		{
			case CodeMapRelationKind.Calls:
			case CodeMapRelationKind.Overrides:
			case CodeMapRelationKind.BaseTypes:
				return true;
			default:
				return false;
		}
	}

	public static bool IsDefinition(TokenFlags flags)
	{
		return (flags & TokenFlags.Definition) != 0;
	}

	/// <summary>How a reference that is not a definition uses the entity.</summary>
	public static ModifierKind GetUsageKind(TokenFlags flags)
	{
		return (ModifierKind)(flags & TokenFlags.UsageKindMask);
	}

	/// <summary>What the reference does with the entity's memory.</summary>
	public static ReferenceKind GetReferenceKind(TokenFlags flags)
	{
		return (ReferenceKind)(((uint)(flags & TokenFlags.ReferenceKindMask)) >> 4);
	}

	public static ReferenceKind GetDefinitionKind(TokenFlags flags)
	{
		return GetReferenceKind(flags);
	}
}
