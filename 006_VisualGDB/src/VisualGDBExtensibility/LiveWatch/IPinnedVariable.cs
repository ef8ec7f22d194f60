namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// A variable that live watch reads from the target's memory while it runs.
	/// </summary>
	public interface IPinnedVariable
	{
		ulong Address { get; }
		int Size { get; }
		string UserFriendlyName { get; }
		PinnedVariableType Type { get; }
		ScalarVariableType Subtype { get; }
		PinnedVariableExpression Expression { get; }
		FileAndLine SourceLocation { get; }

		/// <summary>
		/// The type as the debug information names it, and as it reads after typedefs are resolved.
		/// </summary>
		PinnedVariableTypeName RawType { get; }
		PinnedVariableTypeName TypeName { get; }

		void Refresh();
		IPinnedVariable[] LookupChildren(ulong maxChildren);
		IPinnedVariable LookupSpecificChild(string name, ulong maxAddress = 0, bool lookup_rvalue_references = false);
	}
}
