using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// The semantic data of one parsed file that the engine hands to the language service as a
/// serialized block: the symbols it refers to, the scopes (line table) of its code, the tokens of
/// its parse tree, the classes and their members, and the code-jump records. Offsets are UTF-8
/// byte offsets in the parsed text; ids index Symbols.
/// </summary>
[Serializable]
internal class DebugData
{
	/// <summary>
	/// One symbol (entity) the file refers to.
	/// </summary>
	[Serializable]
	public struct SymbolInfo
	{
		/// <summary>The qualified name; null for "no symbol".</summary>
		public string Name;
		/// <summary>The name as shown in labels (short form).</summary>
		public string DisplayName;
		/// <summary>The unique id the global database knows the entity by.</summary>
		public string m_NodeID;
		public SymbolKind Kind;
		public DirectoryMatcher.LocationKey Location;

		public SymbolInfo(string name)
		{
			Name = name;
			DisplayName = name;
			m_NodeID = null;
			Kind = default(SymbolKind);
			Location = default(DirectoryMatcher.LocationKey);
		}

		public string GetFullName()
		{
			return Name;
		}

		public DirectoryMatcher.LocationKey GetLocationKey()
		{
			return Location;
		}

		public override string ToString()
		{
			return DisplayName ?? Name ?? "";
		}

		/// <summary>The unique id of the entity.</summary>
		public string Id => m_NodeID;
		public string UniqueName => m_NodeID;

		public string GetName()
		{
			return DisplayName ?? Name;
		}

		public string GetQualifiedName()
		{
			return Name;
		}

		/// <summary>The name formatted as the flags ask (see NameFormatter).</summary>
		public string GetFormattedName(MemberFlags flags)
		{
			return NameFormatter.Format(Name, flags);
		}
	}

	/// <summary>
	/// The scopes of the file's code: each range covers the text of one scope (a class or function
	/// body) and names the symbol it belongs to.
	/// </summary>
	[Serializable]
	public class LineTable
	{
		[Serializable]
		public struct LineRange
		{
			/// <summary>The id (in Symbols) of the entity whose scope this is; uint.MaxValue for none.</summary>
			public uint ScopeId;
			public int Start;
			public int End;

			public LineRange(uint scopeId, int start, int end)
			{
				ScopeId = scopeId;
				Start = start;
				End = end;
			}

			public bool IsValid()
			{
				return ScopeId != uint.MaxValue && End > Start;
			}

			public int StartPoint => Start;
		}

		public List<LineRange> Ranges = new List<LineRange>();
	}

	/// <summary>
	/// The tokens of the parse tree that name symbols, and the places where a class implements an
	/// interface.
	/// </summary>
	[Serializable]
	public class ParseTreeNodes
	{
		[Serializable]
		public struct ParseNode
		{
			public int Offset;
			public uint SymbolId;
			public uint Flags;
			/// <summary>The kind of the entity the token names.</summary>
			public SymbolKind Kind;

			public ParseNode(int offset, uint symbolId, uint flags)
			{
				Offset = offset;
				SymbolId = symbolId;
				Flags = flags;
				Kind = default(SymbolKind);
			}

			public SymbolKind GetKind()
			{
				return Kind;
			}

			/// <summary>True when the token names a known entity.</summary>
			public bool IsResolved()
			{
				return SymbolId != uint.MaxValue;
			}

			/// <summary>True for a token that cannot be renamed (it comes from a macro or a system header).</summary>
			public bool IsReadOnly()
			{
				return (Flags & 1) != 0;
			}
		}

		[Serializable]
		public struct ImplementationSite
		{
			/// <summary>The offset of the interface name in the base class list.</summary>
			public int Offset;
			/// <summary>The ids of the interface methods the class does not implement yet; null for no site.</summary>
			public uint[] MissingMethods;
		}

		public List<ParseNode> Nodes = new List<ParseNode>();
		public List<ImplementationSite> Sites = new List<ImplementationSite>();
	}

	/// <summary>
	/// A function or method: the entity that declares it (for an interface method, the interface)
	/// and its kind.
	/// </summary>
	[Serializable]
	public struct FunctionInfo
	{
		/// <summary>The id of the owning class; uint.MaxValue for none.</summary>
		public uint OwnerId;
		public SymbolKind Kind;
	}

	/// <summary>
	/// The classes (and the global scope) of the file with their members.
	/// </summary>
	[Serializable]
	public class ClassInfo
	{
		[Serializable]
		public class ClassMember
		{
			[Serializable]
			public struct MemberEntry
			{
				/// <summary>The id (in Symbols) of the member's name.</summary>
				public uint m_NameID;
				public SymbolKind m_CursorKind;
				public uint ScopeId;

				public SymbolKind Kind => m_CursorKind;

				public uint SymbolId => m_NameID;
			}

			/// <summary>The id of the class (its scope).</summary>
			public uint ScopeId;
			public SymbolKind Kind;
			public List<MemberEntry> Members = new List<MemberEntry>();

			public List<MemberEntry> Entries => Members;
			// The names under which the code map commands read a class and its members.
			public List<MemberEntry> m_NameIDs => Members;
			public uint m_NodeIndex => ScopeId;
			public SymbolKind m_CursorKind => Kind;
		}

		/// <summary>Each class by its id.</summary>
		public Dictionary<uint, ClassMember> Members = new Dictionary<uint, ClassMember>();
		/// <summary>The classes by the id of their symbol (the same as Members).</summary>
		public Dictionary<uint, ClassMember> NameInformationByClmLink => Members;
		/// <summary>Each class by its qualified name.</summary>
		public Dictionary<string, ClassMember> ByKey = new Dictionary<string, ClassMember>();
		/// <summary>The members of the global scope.</summary>
		public ClassMember Global;
	}

	/// <summary>
	/// The code-jump records: the places that get a code-jump label, and the scope of each symbol
	/// that has one.
	/// </summary>
	[Serializable]
	public class JumpTable
	{
		[Serializable]
		public struct JumpRecord
		{
			/// <summary>Set for records that get no label.</summary>
			public bool Suppressed;
			public int Offset;
			public uint SymbolId;
		}

		public List<JumpRecord> Records = new List<JumpRecord>();
		public Dictionary<uint, LineTable.LineRange> Scopes = new Dictionary<uint, LineTable.LineRange>();
	}

	public Dictionary<uint, SymbolInfo> Symbols = new Dictionary<uint, SymbolInfo>();
	/// <summary>The symbols by the index the global database gives them.</summary>
	public Dictionary<uint, SymbolInfo> NodesByIndex = new Dictionary<uint, SymbolInfo>();
	/// <summary>The classes and their members, as the code map commands read them (the same as Classes).</summary>
	public ClassInfo DatabaseData => Classes;
	public Dictionary<uint, FunctionInfo> Functions = new Dictionary<uint, FunctionInfo>();
	public LineTable Lines = new LineTable();
	public ParseTreeNodes ParseTree;
	/// <summary>The functions declared in the file, each with the names of its parameters.</summary>
	[Serializable]
	public class FunctionTableData
	{
		[Serializable]
		public struct Entry
		{
			/// <summary>The offset of the function's name.</summary>
			public int Offset;
			/// <summary>The parameter names, as indices into Strings, in order.</summary>
			public int[] ArgumentNameIds;
			/// <summary>The function returns a value (its result type is not void; constructors and destructors return none).</summary>
			public bool HasReturnValue;
		}

		public List<Entry> Entries = new List<Entry>();
	}

	/// <summary>A text of the string table.</summary>
	[Serializable]
	public struct StringEntry
	{
		public string Text;

		public string GetText()
		{
			return Text;
		}
	}

	public FunctionTableData FunctionTable = new FunctionTableData();
	/// <summary>The texts the other tables refer to by index.</summary>
	public List<StringEntry> Strings = new List<StringEntry>();

	public ClassInfo Classes;
	public JumpTable Jumps;

	/// <summary>
	/// Reads a block the engine serialized.
	/// </summary>
	public static DebugData Read(byte[] data)
	{
		if (data == null || data.Length == 0)
			return null;
		using (var stream = new MemoryStream(data))
			return (DebugData)new BinaryFormatter().Deserialize(stream);
	}

	/// <summary>
	/// The symbol with the given id, or default (Name null) when there is none.
	/// </summary>
	public SymbolInfo GetSymbol(uint id)
	{
		Symbols.TryGetValue(id, out var symbol);
		return symbol;
	}

	public FunctionInfo GetFunction(uint id)
	{
		if (!Functions.TryGetValue(id, out var function))
			function.OwnerId = uint.MaxValue;
		return function;
	}

	/// <summary>
	/// The innermost scope that contains the offset, or an invalid range when none does.
	/// </summary>
	public LineTable.LineRange FindScope(int offset)
	{
		var best = new LineTable.LineRange(uint.MaxValue, 0, 0);
		foreach (var range in Lines.Ranges)
		{
			if (range.Start <= offset && offset < range.End && (!best.IsValid() || range.End - range.Start < best.End - best.Start))
				best = range;
		}
		return best;
	}
}
