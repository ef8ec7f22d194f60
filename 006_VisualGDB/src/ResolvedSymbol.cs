/// <summary>
/// One debug entry of a compilation unit, found by the unit and the entry's position in it. The
/// default value refers to no entry.
/// </summary>
public struct ResolvedSymbol
{
	public readonly CompilationUnit Unit;
	public readonly int Index;

	public ResolvedSymbol(CompilationUnit unit, int index)
	{
		Unit = unit;
		Index = index;
	}

	/// <summary>
	/// An empty entry when the symbol refers to no entry of its unit.
	/// </summary>
	public CompilationUnit.DebugEntry Entry => Unit != null && Index >= 0 && Index < Unit.Entries.Length ? Unit.Entries[Index] : new CompilationUnit.DebugEntry();

	public ScopedIndex TypeIndex => Unit == null ? ScopedIndex.Invalid : Entry.TypeIndex;

	public DataType Type => Unit?.Owner?.FindType(TypeIndex);

	public SourceLocation2 Source => new SourceLocation2(Entry.DeclFile, Entry.DeclLine);

	public override string ToString() => Entry.Name ?? "(none)";
}
