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

	/// <summary>The entity's unique id.</summary>
	public string Id => m_EntityID;
	public string UniqueName => m_EntityID;

	/// <summary>The offset of the place in File.</summary>
	public int Index => Offset;

	/// <summary>The name to show.</summary>
	public string GetDisplayName()
	{
		return DescribeSymbol();
	}

	/// <summary>The qualified name of the entity (its id when no name is known).</summary>
	public string GetQualifiedName()
	{
		return m_symbol ?? m_EntityID;
	}

	public string GetFQN()
	{
		return GetQualifiedName();
	}

	/// <summary>The key global searches for this entity use.</summary>
	public DirectoryMatcher.LocationKey GetProjectId()
	{
		return ToLocationKey();
	}

	public bool IsDeclaration()
	{
		return m_DefinitionKind == SymbolSourceKind.Declaration;
	}

	/// <summary>
	/// True when the entity has a solution-wide id (the odd lookup kinds), so a global search can
	/// find it in other files; the engine handle the caller holds does not change that.
	/// </summary>
	public bool IsIndexedGlobally(object engineHandle)
	{
		return m_EntityID != null && ((int)m_DefinitionKind & 1) != 0;
	}

	/// <summary>The filter that narrows a code map search to this entity.</summary>
	public DirectoryMatcher.NodeDescriptor CreateNodeDescriptor()
	{
		return new DirectoryMatcher.NodeDescriptor { EntityID = m_EntityID, UseAdvancedSearch = m_DefinitionKind == SymbolSourceKind.ByLookupKey };
	}
}
