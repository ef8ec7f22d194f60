using System;
using System.IO;

/// <summary>
/// The code database of one project, living in the engine process and reached through
/// RemoteObjectHolder. This part holds the records the database hands out and the path helpers
/// used on both sides; the operations that need the engine are in DirectoryMatcher.Engine.cs.
/// </summary>
internal partial class DirectoryMatcher : MarshalByRefObject, IDisposable
{
	/// <summary>
	/// True when both paths name the same file: compared after normalizing separators, ignoring
	/// case (as Windows does). URLs are compared as they are.
	/// </summary>
	public static bool PathsEqual(string left, string right)
	{
		if (left == null || right == null)
			return left == right;
		return string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
	}

	public static bool IsSameFile(string left, string right)
	{
		return PathsEqual(left, right);
	}

	static string Normalize(string path)
	{
		if (path.Contains("://"))
			return path;
		string normalized = path.Replace('/', '\\');
		try
		{
			normalized = Path.GetFullPath(normalized);
		}
		catch (Exception)
		{
		}
		return normalized.TrimEnd('\\');
	}

	/// <summary>
	/// Identifies one entity (a function, type, variable...) across the projects of the solution:
	/// by its unique name, or, with advanced search, by a lookup key that also tells definitions
	/// from declarations.
	/// </summary>
	[Serializable]
	public struct LocationKey : IEquatable<LocationKey>
	{
		public string m_EntityID;
		public bool m_UseAdvancedSearch;
		public string m_DefDepLookupKey;
		/// <summary>True when the key refers to the definition rather than a declaration.</summary>
		public bool IsDefinition;
		/// <summary>A file in which the entity occurs, when known.</summary>
		public string FilePath;

		public LocationKey(string entityID, bool useAdvancedSearch, string defDepLookupKey)
		{
			m_EntityID = entityID;
			m_UseAdvancedSearch = useAdvancedSearch;
			m_DefDepLookupKey = defDepLookupKey;
			IsDefinition = false;
			FilePath = null;
		}

		public string Id => m_EntityID;

		/// <summary>
		/// The key that stays the same for all ids of one entity (its lookup key when there is
		/// one).
		/// </summary>
		public string GetUniqueKey()
		{
			return string.IsNullOrEmpty(m_DefDepLookupKey) ? m_EntityID : m_DefDepLookupKey;
		}

		/// <summary>
		/// The entity's own name: the last component of its qualified name, without arguments.
		/// </summary>
		public string GetName()
		{
			string name = GetPrettifiedName();
			if (name == null)
				return null;
			int paren = name.IndexOf('(');
			if (paren > 0)
				name = name.Substring(0, paren);
			int scope = name.LastIndexOf("::", StringComparison.Ordinal);
			return scope >= 0 ? name.Substring(scope + 2) : name;
		}

		/// <summary>
		/// The qualified name as shown to the user (the id with runs of whitespace collapsed).
		/// </summary>
		public string GetPrettifiedName()
		{
			if (m_EntityID == null)
				return null;
			return System.Text.RegularExpressions.Regex.Replace(m_EntityID.Trim(), @"\s+", " ");
		}

		public bool Equals(LocationKey other)
		{
			return m_EntityID == other.m_EntityID && m_UseAdvancedSearch == other.m_UseAdvancedSearch && m_DefDepLookupKey == other.m_DefDepLookupKey && IsDefinition == other.IsDefinition;
		}

		public override bool Equals(object obj)
		{
			return obj is LocationKey && Equals((LocationKey)obj);
		}

		public override int GetHashCode()
		{
			return (m_EntityID ?? "").GetHashCode() ^ (m_DefDepLookupKey ?? "").GetHashCode() ^ (IsDefinition ? 1 : 0);
		}

		public override string ToString()
		{
			return GetPrettifiedName() ?? "(no entity)";
		}
	}

	/// <summary>
	/// Narrows a global search to one entity and the relations wanted from it.
	/// </summary>
	[Serializable]
	public struct NodeDescriptor : IEquatable<NodeDescriptor>
	{
		public string EntityID;
		public bool UseAdvancedSearch;
		public RelationKind Relations;

		/// <summary>The entity the descriptor names, as a location key (the same id and search kind).</summary>
		public static implicit operator LocationKey(NodeDescriptor descriptor)
		{
			return new LocationKey(descriptor.EntityID, descriptor.UseAdvancedSearch, null);
		}

		public bool Equals(NodeDescriptor other)
		{
			return EntityID == other.EntityID && UseAdvancedSearch == other.UseAdvancedSearch && Relations == other.Relations;
		}

		public override bool Equals(object obj)
		{
			return obj is NodeDescriptor && Equals((NodeDescriptor)obj);
		}

		public override int GetHashCode()
		{
			return (EntityID ?? "").GetHashCode() ^ (int)Relations;
		}
	}

	/// <summary>
	/// One occurrence of an entity that a global search found: where it is, what entity it is and
	/// how the entity is used there.
	/// </summary>
	[Serializable]
	public struct SourceEntity : IEquatable<SourceEntity>
	{
		public string FilePath;
		/// <summary>The offset of the occurrence in the file.</summary>
		public int Offset;
		public LocationKey Entity;
		public SymbolKind Kind;
		public TokenFlags ReferenceType;
		/// <summary>True when the occurrence is inside a function body (a call site or a use in code).</summary>
		public bool InCallable;

		public LocationKey GetLocationKey()
		{
			return Entity;
		}

		public bool IsCallable()
		{
			return InCallable;
		}

		/// <summary>The file of the occurrence (the same as FilePath).</summary>
		public string FileName => FilePath;

		/// <summary>The occurrence as a found place: its file, offset and flags (a definition when the flags say so).</summary>
		public Occurrence Resolve()
		{
			return new Occurrence { File = FilePath, Offset = Offset, Flags = ReferenceType, Definition = (ReferenceType & TokenFlags.Definition) != 0 };
		}

		/// <summary>The occurrence as a reference record (file, offset and flags).</summary>
		public SymbolReference GetSymbolReference()
		{
			return new SymbolReference { m_File = FilePath, m_Position = Offset, m_Flags = ReferenceType };
		}

		public bool Equals(SourceEntity other)
		{
			return PathsEqual(FilePath, other.FilePath) && Offset == other.Offset;
		}

		public override bool Equals(object obj)
		{
			return obj is SourceEntity && Equals((SourceEntity)obj);
		}

		public override int GetHashCode()
		{
			return (FilePath ?? "").ToLowerInvariant().GetHashCode() ^ Offset;
		}
	}

	/// <summary>
	/// One reference to an entity: the file, the offset and how it refers to it.
	/// </summary>
	[Serializable]
	public struct SymbolReference
	{
		public string m_File;
		public int m_Position;
		public TokenFlags m_Flags;
	}

	/// <summary>
	/// One place where an entity is declared or defined (an overload when there are several).
	/// </summary>
	[Serializable]
	public struct Occurrence
	{
		public string File;
		public int Offset;
		public TokenFlags Flags;
		public bool Definition;

		public string FilePath => File;
		public bool IsDefinition() { return Definition; }

		/// <summary>The occurrence as a reference record (file, offset and flags).</summary>
		public SymbolReference GetSymbolReference()
		{
			return new SymbolReference { m_File = File, m_Position = Offset, m_Flags = Flags };
		}
	}

	/// <summary>
	/// The group of one global search: the entity and the relation to follow from it.
	/// </summary>
	[Serializable]
	public struct k4
	{
		public CodeMapRelationKind a;
		public LocationKey b;
	}

	/// <summary>
	/// A pre-built source configuration of a project, handed to the engine instead of listing the
	/// sources one by one.
	/// </summary>
	[Serializable]
	public class c1
	{
		public byte[] a;
		public byte[] b;
		public byte[] c;
	}

	/// <summary>
	/// Where a macro is defined: the file and the offset of the definition.
	/// </summary>
	[Serializable]
	public struct s3
	{
		public string a;
		public int b;
	}

	/// <summary>
	/// A diagnostic the engine reported, with its fix-its (serialized) when it has any.
	/// </summary>
	[Serializable]
	public struct s2
	{
		public ParserDiagnostic a;
		public byte[] b;
	}

	/// <summary>
	/// What the engine deduced for a declaration at a position: its type as written out, and a
	/// description for the tooltip.
	/// </summary>
	[Serializable]
	public class TypeQueryResult
	{
		public string Type;
		public string Description;
	}
}
