using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// The engine side of a parsed file: it holds the translation unit the file was parsed in (so
/// that queries on it see the same parse) and exports what the parse found in the file.
/// </summary>
internal partial class ParsedTranslationUnit
{
	readonly DirectoryMatcher _Owner;
	DirectoryMatcher.ParsedUnit _Unit;
	readonly string _FilePath;
	readonly ParseFlags _Flags;

	internal ParsedTranslationUnit(DirectoryMatcher owner, DirectoryMatcher.ParsedUnit unit, string filePath, ParseFlags flags)
	{
		_Owner = owner;
		_Unit = unit;
		_FilePath = filePath;
		_Flags = flags;
	}

	public override object InitializeLifetimeService()
	{
		// Lives until the language service disposes it.
		return null;
	}

	internal DirectoryMatcher.ParsedUnit Unit => _Unit;
	internal string FilePath => _FilePath;

	/// <summary>True while the parse results still hold their translation unit.</summary>
	public bool HasUnit()
	{
		var unit = _Unit;
		return unit != null && unit.Handle != IntPtr.Zero;
	}

	DirectoryMatcher.ParsedUnit CheckUnit()
	{
		return _Unit ?? throw new ObjectDisposedException("nb", "The parse results of " + _FilePath + " have been released");
	}

	/// <summary>
	/// Exports the parse results of the file: the names it declares, what each name token is, and
	/// the semantic data block (its symbols, the tokens naming them, its scopes, functions and
	/// classes).
	/// </summary>
	public ParseResults ExportResults()
	{
		var unit = CheckUnit();
		var inFile = unit.Entries.Where(e => DirectoryMatcher.PathsEqual(e.File, _FilePath)).OrderBy(e => e.Offset).ToList();
		var bodies = inFile.Where(e => e.Definition && DirectoryMatcher.IsFunctionKind(e.CursorKind)).ToList();
		bool IsLocal(DirectoryMatcher.IndexEntry e) => e.CursorKind == LibClang.CursorParmDecl
			|| (e.CursorKind == LibClang.CursorVarDecl && bodies.Any(f => f.ExtentStart < e.Offset && e.Offset < f.ExtentEnd));

		var data = new DebugData();
		var ids = new Dictionary<string, uint>();
		uint IdOf(DirectoryMatcher.IndexEntry e)
		{
			if (!ids.TryGetValue(e.Usr, out uint id))
			{
				id = (uint)ids.Count + 1;
				ids[e.Usr] = id;
				data.Symbols[id] = new DebugData.SymbolInfo(e.QualifiedName)
				{
					DisplayName = e.DisplayName,
					m_NodeID = e.Usr,
					Kind = e.Kind,
					Location = new DirectoryMatcher.LocationKey(e.Usr, false, null) { IsDefinition = e.Definition, FilePath = e.File },
				};
			}
			return id;
		}

		if ((_Flags & (ParseFlags.ParseTree | ParseFlags.Symbols)) != 0)
		{
			data.ParseTree = new DebugData.ParseTreeNodes();
			foreach (var e in inFile)
				data.ParseTree.Nodes.Add(new DebugData.ParseTreeNodes.ParseNode(e.Offset, IdOf(e), e.FromMacro ? 1u : 0u) { Kind = e.Kind });
		}
		var scopes = new Dictionary<string, uint>();
		foreach (var e in inFile.Where(e => e.Declaration))
		{
			uint id = IdOf(e);
			if (e.Definition && (DirectoryMatcher.IsScopeKind(e.CursorKind) || DirectoryMatcher.IsFunctionKind(e.CursorKind)))
				data.Lines.Ranges.Add(new DebugData.LineTable.LineRange(id, e.ExtentStart, e.ExtentEnd));
			if (DirectoryMatcher.IsScopeKind(e.CursorKind))
				scopes[e.QualifiedName] = id;
		}
		data.Classes = new DebugData.ClassInfo { Global = new DebugData.ClassInfo.ClassMember { ScopeId = uint.MaxValue } };
		foreach (var e in inFile.Where(e => e.Declaration && !IsLocal(e)))
		{
			uint id = IdOf(e);
			uint owner = e.Owner != null && scopes.TryGetValue(e.Owner, out uint scope) ? scope : uint.MaxValue;
			if (DirectoryMatcher.IsFunctionKind(e.CursorKind))
				data.Functions[id] = new DebugData.FunctionInfo { OwnerId = owner, Kind = e.Kind };
			DebugData.ClassInfo.ClassMember members;
			if (owner == uint.MaxValue)
				members = data.Classes.Global;
			else if (!data.Classes.Members.TryGetValue(owner, out members))
			{
				members = new DebugData.ClassInfo.ClassMember { ScopeId = owner, Kind = data.Symbols[owner].Kind };
				data.Classes.Members[owner] = members;
				data.Classes.ByKey[e.Owner] = members;
			}
			if (!members.Members.Any(m => m.m_NameID == id))
				members.Members.Add(new DebugData.ClassInfo.ClassMember.MemberEntry { m_NameID = id, m_CursorKind = e.Kind, ScopeId = owner });
		}

		// The symbols of this parse are indexed by their ids; the code map reads them from there.
		foreach (var symbol in data.Symbols)
			data.NodesByIndex[symbol.Key] = symbol.Value;

		// Each function declared in the file with the names of its parameters (the parameter
		// declarations inside its extent, in order).
		var stringIds = new Dictionary<string, int>();
		int StringId(string text)
		{
			if (!stringIds.TryGetValue(text, out int index))
			{
				index = data.Strings.Count;
				data.Strings.Add(new DebugData.StringEntry { Text = text });
				stringIds[text] = index;
			}
			return index;
		}
		var parameters = inFile.Where(e => e.CursorKind == LibClang.CursorParmDecl && e.Declaration).ToList();
		foreach (var function in inFile.Where(e => e.Declaration && DirectoryMatcher.IsFunctionKind(e.CursorKind)))
		{
			data.FunctionTable.Entries.Add(new DebugData.FunctionTableData.Entry
			{
				Offset = function.Offset,
				ArgumentNameIds = parameters.Where(p => p.Offset > function.Offset && p.Offset < function.ExtentEnd && !string.IsNullOrEmpty(p.Name)
					&& !bodies.Any(b => b.ExtentStart > function.ExtentStart && b.ExtentStart < p.Offset && p.Offset < b.ExtentEnd)).Select(p => StringId(p.Name)).ToArray(),
				HasReturnValue = HasReturnValue(function, unit),
			});
		}

		byte[] block;
		using (var stream = new MemoryStream())
		{
			new BinaryFormatter().Serialize(stream, data);
			block = stream.ToArray();
		}
		return new ParseResults
		{
			DebugBlock = block,
			Names = inFile.Where(e => e.Declaration && !IsLocal(e)).Select(e => e.QualifiedName).Distinct().ToArray(),
			ColorizeResults = inFile.Select(e => new ColorizeResult { Kind = e.Kind, Offset = e.Offset }).ToArray(),
			IncludeDirectories = IncludeDirectoriesOf(unit.Arguments),
		};
	}

	/// <summary>The directories of the -I arguments ("-I dir" or "-Idir"), in the order given.</summary>
	static string[] IncludeDirectoriesOf(string[] arguments)
	{
		var result = new List<string>();
		for (int i = 0; i < (arguments?.Length ?? 0); i++)
		{
			string argument = arguments[i];
			if (argument == "-I" && i + 1 < arguments.Length)
				result.Add(arguments[++i]);
			else if (argument != null && argument.StartsWith("-I", StringComparison.Ordinal) && argument.Length > 2)
				result.Add(argument.Substring(2));
		}
		return result.ToArray();
	}

	/// <summary>
	/// The places of an entity that a lookup in this file found (see DirectoryMatcher.j3):
	/// expressionMode is an ExpressionMode value.
	/// </summary>
	public DirectoryMatcher.SymbolDefinitions FindOccurrences(SymbolLookup symbol, string path, bool includeOverloads, int expressionMode)
	{
		CheckUnit();
		return _Owner.CollectOccurrences(symbol, includeOverloads, (ExpressionMode)expressionMode);
	}

	static readonly string[] DeclarationSpecifiers = { "static", "inline", "virtual", "extern", "constexpr", "consteval", "explicit", "friend", "__inline", "__forceinline" };

	/// <summary>
	/// Whether a function returns a value: constructors and destructors do not; others unless the
	/// text before their name (the result type, less specifiers such as static or inline) is void.
	/// </summary>
	static bool HasReturnValue(DirectoryMatcher.IndexEntry function, DirectoryMatcher.ParsedUnit unit)
	{
		if (function.CursorKind == LibClang.CursorConstructor || function.CursorKind == LibClang.CursorDestructor)
			return false;
		try
		{
			string path = DirectoryMatcher.NormalizePath(function.File);
			byte[] bytes = unit.Buffers.TryGetValue(path, out var buffered) ? System.Text.Encoding.UTF8.GetBytes(buffered) : File.ReadAllBytes(path);
			if (function.ExtentStart < 0 || function.Offset > bytes.Length || function.ExtentStart >= function.Offset)
				return true;
			string prefix = System.Text.Encoding.UTF8.GetString(bytes, function.ExtentStart, function.Offset - function.ExtentStart);
			// A qualified name ("Cls::Method") leaves its scope in the prefix.
			int scope = prefix.LastIndexOf("::", StringComparison.Ordinal);
			if (scope >= 0)
			{
				int start = scope;
				while (start > 0 && (char.IsLetterOrDigit(prefix[start - 1]) || prefix[start - 1] == '_' || prefix[start - 1] == ':'))
					start--;
				prefix = prefix.Substring(0, start);
			}
			var words = prefix.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(w => Array.IndexOf(DeclarationSpecifiers, w) < 0).ToArray();
			return !(words.Length == 1 && words[0] == "void");
		}
		catch (Exception)
		{
			return true;
		}
	}

	/// <summary>
	/// Where the macro named macroName that a use at a byte offset of a file sees is defined: the
	/// last #define of it before the use in that file, else one in the other files of the parse.
	/// An empty answer (no file) when the parse has no such macro.
	/// </summary>
	public DirectoryMatcher.s3 FindMacroDefinition(string file, int position, string macroName)
	{
		var unit = CheckUnit();
		var definitions = unit.Entries.Where(e => e.CursorKind == LibClang.CursorMacroDefinition && e.Declaration && e.Name == macroName).Select(e => (DirectoryMatcher.IndexEntry?)e).ToList();
		var before = file == null ? null : definitions.Where(e => DirectoryMatcher.PathsEqual(e.Value.File, file) && e.Value.Offset <= position).OrderBy(e => e.Value.Offset).LastOrDefault();
		var found = before ?? definitions.FirstOrDefault();
		if (found == null)
			return default(DirectoryMatcher.s3);
		return new DirectoryMatcher.s3 { a = found.Value.File, b = found.Value.Offset };
	}

	/// <summary>
	/// True while the parse is current: its unit is held, and none of the files it is made of (nor
	/// their editor buffers, nor the flags) changed since.
	/// </summary>
	public bool IsCurrent()
	{
		var unit = _Unit;
		return unit != null && unit.Handle != IntPtr.Zero && _Owner.IsUnitCurrent(unit);
	}

	/// <summary>
	/// Brings the parse up to date: a unit that is no longer current is replaced by a new parse of
	/// the same main file. False when the results were released or the parse failed.
	/// </summary>
	public bool Update()
	{
		var unit = _Unit;
		if (unit == null)
			return false;
		if (_Owner.IsUnitCurrent(unit))
			return true;
		try
		{
			var fresh = _Owner.GetUnit(unit.SourceFile, false);
			_Unit = fresh;
			unit.Release();
			return fresh.Handle != IntPtr.Zero;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public void Dispose()
	{
		var unit = _Unit;
		_Unit = null;
		unit?.Release();
		System.Runtime.Remoting.RemotingServices.Disconnect(this);
	}
}
