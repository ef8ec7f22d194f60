using System;

/// <summary>
/// The entity found at a place in the source, as the engine describes it: its id, the file and
/// offset of the place, what kind of entity it is and how it was identified.
/// </summary>
[Serializable]
internal struct SymbolLookup
{
	/// <summary>The entity's unique id; null when nothing was found.</summary>
	public string m_EntityID;
	public SymbolSourceKind m_DefinitionKind;
	public string File;
	/// <summary>The offset of the place in File.</summary>
	public int Offset;
	public SymbolKind Kind;
	/// <summary>The name to show; the id is shown when it is not set.</summary>
	public string m_symbol;

	public string m_file { get { return File; } set { File = value; } }
	public int m_linenum { get { return Offset; } set { Offset = value; } }
	public string FilePath => File;

	/// <summary>The text naming the entity in messages.</summary>
	public string DescribeSymbol()
	{
		return m_symbol ?? m_EntityID ?? "(unknown symbol)";
	}

	public DirectoryMatcher.LocationKey ToLocationKey()
	{
		return new DirectoryMatcher.LocationKey(m_EntityID, m_DefinitionKind == SymbolSourceKind.ByLookupKey, null)
		{
			IsDefinition = m_DefinitionKind == SymbolSourceKind.Definition,
			FilePath = File,
		};
	}

	public override string ToString()
	{
		return DescribeSymbol();
	}

	// Short names under which some callers reach the members above.
	public string i { get { return m_EntityID; } set { m_EntityID = value; } }
	public SymbolSourceKind e { get { return m_DefinitionKind; } set { m_DefinitionKind = value; } }
	public string c { get { return File; } set { File = value; } }
	public SymbolKind g { get { return Kind; } set { Kind = value; } }
	public string f() { return m_symbol ?? m_EntityID; }
	public DirectoryMatcher.LocationKey j() { return ToLocationKey(); }
}
