using System;

/// <summary>
/// One kind of CodeJumps search: its name, the relation the engine is asked for and the symbol
/// kinds it applies to. y lists all of them in the order the planes are offered.
/// </summary>
internal class JumpNode
{
	public readonly string Name;
	public readonly JumpKind CodeJumpKind;
	readonly CodeMapRelationKind _Relation;
	readonly Func<SymbolKind, bool> _AppliesTo;

	JumpNode(string name, JumpKind kind, CodeMapRelationKind relation, Func<SymbolKind, bool> appliesTo)
	{
		Name = name;
		CodeJumpKind = kind;
		_Relation = relation;
		_AppliesTo = appliesTo;
	}

	public static readonly JumpNode[] All = new JumpNode[]
	{
		new JumpNode("Calls", JumpKind.CrossReference, CodeMapRelationKind.Calls, CodeQueries.IsFunctionKind),
		new JumpNode("Overrides", JumpKind.Reimplementations, CodeMapRelationKind.Overrides, IsOverridable),
		new JumpNode("Inheritance", JumpKind.BaseClass, CodeMapRelationKind.BaseTypes, CodeQueries.IsClassKind),
		new JumpNode("Data Uses", JumpKind.DataUse, CodeMapRelationKind.References, CodeQueries.IsVariableKind),
		new JumpNode("Implementations", JumpKind.Implementations, CodeMapRelationKind.References, k => CodeQueries.IsFunctionKind(k) || CodeQueries.IsFunctionPointerVariable(k)),
		new JumpNode("Instances", JumpKind.DataInstances, CodeMapRelationKind.References, k => CodeQueries.IsClassKind(k) || CodeQueries.IsEnumeration(k)),
		new JumpNode("Type References", JumpKind.TypeReferences, CodeMapRelationKind.References, CodeQueries.IsType),
		new JumpNode("Allocations", JumpKind.Allocators, CodeMapRelationKind.References, CodeQueries.IsClassKind),
	};

	/// <summary>The kind that follows data (variables and fields): the data uses.</summary>
	public static JumpNode Variable => All[3];

	public bool Matches(SymbolKind kind)
	{
		return CheckApplicabilityToSymbol(kind);
	}

	static bool IsOverridable(SymbolKind kind)
	{
		switch (kind)
		{
			case SymbolKind.Method:
			case SymbolKind.VirtualMethod:
			case SymbolKind.OverrideMethod:
			case SymbolKind.AbstractMethod:
			case SymbolKind.Destructor:
				return true;
			default:
				return false;
		}
	}

	/// <summary>The relation the engine is asked for (its reverse gives the opposite direction).</summary>
	public CodeMapRelationKind GetRelationKind()
	{
		return _Relation;
	}

	public bool CheckApplicabilityToSymbol(SymbolKind kind)
	{
		return _AppliesTo(kind);
	}

	/// <summary>Two kinds overlap when they ask the engine for the same relation.</summary>
	public bool Overlaps(JumpNode other)
	{
		return other != null && (other == this || other._Relation == _Relation);
	}

	public override string ToString()
	{
		return Name;
	}
}
