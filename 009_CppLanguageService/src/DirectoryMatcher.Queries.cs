using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Queries of the project's backend that the code database answers from a parse: which names are
/// defined macros, the semantic data block of a file, the entity at an offset, the functions an
/// argument list can call, and the type of a declaration.
/// </summary>
internal partial class DirectoryMatcher
{
	ParsedUnit UnitOf(DocumentHandle document, string path)
	{
		return GetUnit(document.IsValid() ? NormalizePath(document.GetFileName(true)) : NormalizePath(path), false);
	}

	/// <summary>
	/// For each name, whether it is a macro defined where the file is parsed: by a #define the
	/// parse indexed, or by a -D flag of the unit. Returned serialized (ObjectSerializer).
	/// </summary>
	public byte[] w(DocumentHandle document, string path, string[] names)
	{
		var unit = UnitOf(document, path);
		try
		{
			var defined = new HashSet<string>(unit.Entries.Where(e => e.CursorKind == LibClang.CursorMacroDefinition && e.Declaration).Select(e => e.Name), StringComparer.Ordinal);
			for (int i = 0; i < unit.Arguments.Length; i++)
			{
				string define = null;
				if (unit.Arguments[i] == "-D" && i + 1 < unit.Arguments.Length)
					define = unit.Arguments[i + 1];
				else if (unit.Arguments[i].StartsWith("-D", StringComparison.Ordinal))
					define = unit.Arguments[i].Substring(2);
				if (!string.IsNullOrEmpty(define))
					defined.Add(define.Split('=')[0]);
			}
			var result = (names ?? new string[0]).Select(n => new SymbolMatch { Name = n, IsDefined = n != null && defined.Contains(n) }).ToArray();
			return ObjectSerializer.Serialize(result);
		}
		finally
		{
			unit.Release();
		}
	}

	/// <summary>The semantic data block (a serialized DebugData) of a file as it is parsed now.</summary>
	public byte[] p2(DocumentHandle document, string path, ParseFlags flags, bool extended)
	{
		using (var parse = l1(document, path, false, flags))
			return parse.j().DebugBlock;
	}

	/// <summary>The entity at a byte offset of a file (its id, kind and declaration); an empty lookup when the offset names nothing.</summary>
	public SymbolLookup h4(DocumentHandle document, string path, uint offset, bool flag)
	{
		var unit = UnitOf(document, path);
		try
		{
			return LookupAt(unit, NormalizePath(path), (int)offset) ?? default(SymbolLookup);
		}
		finally
		{
			unit.Release();
		}
	}

	/// <summary>
	/// The functions the argument list around a 0-based line and column can call, as clang's
	/// overload candidates there (or, failing that, the indexed functions of the called name),
	/// with the argument the caret is in. i and b give the 1-based line and the column of the
	/// list's '(', f and h those of the start of the current argument.
	/// </summary>
	public ArgumentHintResult d4(DocumentHandle document, string path, int line, int column, bool resolveTemplateTypes, bool qualifyTypedefs, string immediateText)
	{
		string file = NormalizePath(path);
		var unit = UnitOf(document, path);
		try
		{
			lock (_Lock)
			{
				CheckNotDisposed();
				var buffers = new Dictionary<string, string>(_Buffers, StringComparer.OrdinalIgnoreCase);
				if (immediateText != null)
					buffers[file] = immediateText;
				string text = buffers.TryGetValue(file, out var buffered) ? buffered : File.ReadAllText(file);
				string[] lines = text.Replace("\r\n", "\n").Split('\n');
				if (line < 0 || line >= lines.Length)
					return new ArgumentHintResult { Entries = new ArgumentHintResult.Entry[0] };

				// Walks back from the caret to the '(' that opens the argument list, counting the
				// commas at its depth.
				int parenLine = -1, parenColumn = -1, commas = 0, depth = 0;
				int argLine = line, argColumn = Math.Min(column, lines[line].Length);
				bool argFound = false;
				for (int l = line; l >= 0 && parenLine < 0; l--)
				{
					string lineText = lines[l];
					for (int c = (l == line ? Math.Min(column, lineText.Length) : lineText.Length) - 1; c >= 0; c--)
					{
						char ch = lineText[c];
						if (ch == ')' || ch == ']' || ch == '}')
							depth++;
						else if (ch == '(' || ch == '[' || ch == '{')
						{
							if (depth == 0)
							{
								if (ch != '(')
									return new ArgumentHintResult { Entries = new ArgumentHintResult.Entry[0] };
								parenLine = l;
								parenColumn = c;
								if (!argFound)
								{
									argLine = l;
									argColumn = c + 1;
								}
								break;
							}
							depth--;
						}
						else if (ch == ',' && depth == 0)
						{
							if (!argFound)
							{
								argLine = l;
								argColumn = c + 1;
								argFound = true;
							}
							commas++;
						}
						else if (ch == ';' && depth == 0)
							return new ArgumentHintResult { Entries = new ArgumentHintResult.Entry[0] };
					}
				}
				if (parenLine < 0)
					return new ArgumentHintResult { Entries = new ArgumentHintResult.Entry[0] };

				string callee = CalledName(lines[parenLine], parenColumn);
				int clangColumn = ByteColumn(text, parenLine, parenColumn + 1, out _);
				var entries = new List<ArgumentHintResult.Entry>();
				var seen = new HashSet<string>();
				foreach (var completion in LibClang.CodeComplete(unit.Handle, file, parenLine + 1, clangColumn, buffers, LibClang.CompleteIncludeBriefComments))
				{
					if (completion.CursorKind != LibClang.CursorOverloadCandidate || !seen.Add(completion.Text))
						continue;
					var entry = EntryFromSignature(completion.Text, completion.ResultType);
					entry.Comment = completion.BriefComment;
					entries.Add(entry);
				}
				if (entries.Count == 0 && callee != null)
				{
					foreach (var e in unit.Entries.Where(e => e.Declaration && IsFunctionKind(e.CursorKind) && e.Name == callee))
					{
						if (!seen.Add(e.DisplayName ?? e.Name))
							continue;
						var entry = EntryFromSignature(e.DisplayName ?? e.Name, null);
						entry.Location = string.Format("{0}({1})", e.File, LineOf(e.File, e.Offset) + 1);
						entries.Add(entry);
					}
				}
				return new ArgumentHintResult
				{
					Entries = entries.ToArray(),
					CurrentParameter = commas,
					i = parenLine + 1,
					b = parenColumn,
					f = argLine + 1,
					h = argColumn,
				};
			}
		}
		finally
		{
			unit.Release();
		}
	}

	/// <summary>The identifier right before a '(' (skipping spaces), or null.</summary>
	static string CalledName(string lineText, int parenColumn)
	{
		int end = parenColumn;
		while (end > 0 && char.IsWhiteSpace(lineText[end - 1]))
			end--;
		int start = end;
		while (start > 0 && (char.IsLetterOrDigit(lineText[start - 1]) || lineText[start - 1] == '_'))
			start--;
		return end > start ? lineText.Substring(start, end - start) : null;
	}

	/// <summary>A hint entry from a signature such as "int Add(int a, int b)" (the result type given apart or in front).</summary>
	static ArgumentHintResult.Entry EntryFromSignature(string signature, string resultType)
	{
		int open = signature.IndexOf('(');
		int close = signature.LastIndexOf(')');
		string head = open >= 0 ? signature.Substring(0, open).Trim() : signature.Trim();
		if (resultType != null && head.StartsWith(resultType + " ", StringComparison.Ordinal))
			head = head.Substring(resultType.Length + 1).Trim();
		var parameters = new List<ArgumentHintResult.Parameter>();
		if (open >= 0 && close > open)
		{
			string inner = signature.Substring(open + 1, close - open - 1);
			int depth = 0, start = 0;
			for (int i = 0; i <= inner.Length; i++)
			{
				char ch = i < inner.Length ? inner[i] : ',';
				if (ch == '(' || ch == '<' || ch == '[')
					depth++;
				else if (ch == ')' || ch == '>' || ch == ']')
					depth--;
				else if (ch == ',' && depth == 0)
				{
					string parameter = inner.Substring(start, i - start).Trim();
					if (parameter.Length > 0)
						parameters.Add(ArgumentHintResult.Parameter.Parse(parameter));
					start = i + 1;
				}
			}
		}
		return new ArgumentHintResult.Entry { Name = head, ReturnType = resultType, Parameters = parameters.ToArray() };
	}

	static int LineOf(string file, int offset)
	{
		try
		{
			byte[] bytes = File.ReadAllBytes(file);
			int line = 0;
			for (int i = 0; i < Math.Min(offset, bytes.Length); i++)
				if (bytes[i] == '\n')
					line++;
			return line;
		}
		catch (Exception)
		{
			return 0;
		}
	}

	/// <summary>
	/// The type of the variable named name when the file reads text (e.g. the type an 'auto'
	/// declaration was deduced to), found by parsing that text; the description is the
	/// declaration as clang names it. Empty when no such declaration is found.
	/// </summary>
	public TypeQueryResult v(DocumentHandle document, string path, int line, int column, int flags, string name, string text)
	{
		string file = NormalizePath(path);
		string main = document.IsValid() ? NormalizePath(document.GetFileName(true)) : file;
		lock (_Lock)
		{
			CheckNotDisposed();
			var buffers = new Dictionary<string, string>(_Buffers, StringComparer.OrdinalIgnoreCase);
			if (text != null)
				buffers[file] = text;
			bool detached = !IsSourceFile(main);
			IntPtr handle = LibClang.Parse(_ClangIndex, main, ArgumentsFor(main, detached), buffers, LibClang.TUKeepGoing);
			if (handle == IntPtr.Zero)
				return new TypeQueryResult();
			try
			{
				var result = new TypeQueryResult();
				LibClang.CursorVisitor visitor = null;
				visitor = (cursor, parent, data) =>
				{
					if ((cursor.Kind == LibClang.CursorVarDecl || cursor.Kind == LibClang.CursorFieldDecl || cursor.Kind == LibClang.CursorParmDecl) && LibClang.GetSpelling(cursor) == name)
					{
						result.Type = LibClang.GetCursorTypeSpelling(cursor);
						result.Description = result.Type + " " + name;
						return LibClang.ChildVisitResult.Break;
					}
					return LibClang.ChildVisitResult.Recurse;
				};
				LibClang.VisitChildren(LibClang.GetTranslationUnitCursor(handle), visitor);
				return result;
			}
			finally
			{
				LibClang.DisposeTranslationUnit(handle);
			}
		}
	}

	/// <summary>
	/// Starts a search of the relations among the given entities, over the whole project: a
	/// function that calls another (Calls) or uses a variable or field (RefersTo) in its body.
	/// An entity's Relations, when set, limits the relations searched from it.
	/// </summary>
	public d3 k1(SearchFlags flags, NodeDescriptor[] nodes, tb2 operation)
	{
		CheckNotDisposed();
		return new d3(this, nodes ?? new NodeDescriptor[0], flags);
	}

	internal byte[] Relations(NodeDescriptor[] nodes, SearchFlags flags, d3 progress)
	{
		var entries = new List<IndexEntry>();
		EnsureIndexed(null, () => progress.IsAborted, unit => entries.AddRange(unit.Entries), progress);
		var indices = new Dictionary<string, List<int>>();
		for (int n = 0; n < nodes.Length; n++)
		{
			if (string.IsNullOrEmpty(nodes[n].EntityID))
				continue;
			if (!indices.TryGetValue(nodes[n].EntityID, out var list))
				indices[nodes[n].EntityID] = list = new List<int>();
			list.Add(n);
		}
		var kinds = new Dictionary<string, int>();
		foreach (var e in entries.Where(e => e.Declaration && indices.ContainsKey(e.Usr)))
			kinds[e.Usr] = e.CursorKind;
		var bodies = entries.Where(e => e.Definition && IsFunctionKind(e.CursorKind) && indices.ContainsKey(e.Usr) && e.ExtentEnd > e.ExtentStart).ToList();
		var found = new HashSet<Tuple<RelationKind, int, int>>();
		foreach (var use in entries.Where(e => !e.Declaration && indices.ContainsKey(e.Usr) && kinds.ContainsKey(e.Usr)))
		{
			int targetKind = kinds[use.Usr];
			RelationKind kind = IsFunctionKind(targetKind) ? RelationKind.Calls
				: targetKind == LibClang.CursorVarDecl || targetKind == LibClang.CursorFieldDecl ? RelationKind.RefersTo : RelationKind.None;
			if (kind == RelationKind.None)
				continue;
			foreach (var body in bodies)
			{
				if (body.Usr == use.Usr || !PathsEqual(body.File, use.File) || use.Offset < body.ExtentStart || use.Offset >= body.ExtentEnd)
					continue;
				foreach (int source in indices[body.Usr])
				{
					var wanted = nodes[source].Relations & (RelationKind.Calls | RelationKind.Overrides | RelationKind.Derives | RelationKind.RefersTo);
					if (wanted != RelationKind.None && (wanted & kind) == 0)
						continue;
					foreach (int target in indices[use.Usr])
						found.Add(Tuple.Create(kind, target, source));
				}
			}
			if ((flags & SearchFlags.StopAtFirstMatch) != 0 && found.Count > 0)
				break;
		}
		var records = new byte[found.Count * 12];
		int offset = 0;
		foreach (var record in found)
		{
			BitConverter.GetBytes((int)record.Item1).CopyTo(records, offset);
			BitConverter.GetBytes(record.Item2).CopyTo(records, offset + 4);
			BitConverter.GetBytes(record.Item3).CopyTo(records, offset + 8);
			offset += 12;
		}
		return records;
	}

	/// <summary>
	/// What the tooltip of a completion item shows: the declaration of the entity named itemName
	/// (qualifiedName, when given, picks among entities of that name) where the file's last parse
	/// declares it, with the comment lines right above it; failing that, the item's own text and
	/// brief comment.
	/// </summary>
	public SnippetExpansionRef q4(ne completions, string path, int line, int column, int flags, string itemName, int kind, string sourceText, string qualifiedName)
	{
		var item = completions?.Items?.FirstOrDefault(i => i.Name == itemName) ?? default(ne.Item);
		var result = new SnippetExpansionRef { Declaration = item.Text ?? itemName, Comments = string.IsNullOrEmpty(item.Comment) ? new string[0] : item.Comment.Replace("\r\n", "\n").Split('\n') };
		string file = NormalizePath(path);
		var handle = k3(file);
		var unit = UnitOf(handle, file);
		try
		{
			var entry = unit.Entries.Where(e => e.Declaration && (qualifiedName != null ? e.QualifiedName == qualifiedName || e.DisplayName == qualifiedName : e.Name == itemName))
				.Select(e => (IndexEntry?)e).FirstOrDefault();
			if (entry == null)
				return result;
			string declFile = NormalizePath(entry.Value.File);
			byte[] bytes = unit.Buffers.TryGetValue(declFile, out var buffered) ? Encoding.UTF8.GetBytes(buffered) : File.Exists(declFile) ? File.ReadAllBytes(declFile) : null;
			if (bytes == null)
				return result;
			string text = Encoding.UTF8.GetString(bytes);
			int start = Math.Min(Encoding.UTF8.GetString(bytes, 0, Math.Min(entry.Value.ExtentStart >= 0 ? entry.Value.ExtentStart : entry.Value.Offset, bytes.Length)).Length, text.Length);
			string[] lines = text.Replace("\r\n", "\n").Split('\n');
			int declLine = text.Substring(0, start).Count(ch => ch == '\n');
			result.File = declFile;
			result.Line = declLine;
			result.Column = start - (text.LastIndexOf('\n', Math.Max(0, start - 1)) + 1);
			int end = Math.Min(Encoding.UTF8.GetString(bytes, 0, Math.Min(Math.Max(entry.Value.ExtentEnd, entry.Value.Offset), bytes.Length)).Length, text.Length);
			string declaration = text.Substring(start, Math.Max(0, end - start));
			int body = declaration.IndexOf('{');
			if (body >= 0)
				declaration = declaration.Substring(0, body);
			declaration = declaration.Trim().TrimEnd(';').Trim();
			if (declaration.Length > 0)
				result.Declaration = declaration;
			// The comment lines right above the declaration, top to bottom.
			var comments = new List<string>();
			bool inBlock = false;
			for (int n = declLine - 1; n >= 0; n--)
			{
				string trimmed = lines[n].Trim();
				if (inBlock)
				{
					comments.Insert(0, trimmed);
					if (trimmed.StartsWith("/*"))
						inBlock = false;
					continue;
				}
				if (trimmed.StartsWith("//"))
					comments.Insert(0, trimmed);
				else if (trimmed.EndsWith("*/"))
				{
					comments.Insert(0, trimmed);
					inBlock = !trimmed.StartsWith("/*");
				}
				else
					break;
			}
			if (comments.Count > 0)
				result.Comments = comments.ToArray();
			return result;
		}
		finally
		{
			unit.Release();
		}
	}

	// CXCursor_CXXBaseSpecifier and CXCursor_TranslationUnit.
	const int CursorBaseSpecifier = 44, CursorTranslationUnitKind = 300;

	/// <summary>
	/// The class at a byte offset of a file and the virtual methods its base classes (and theirs)
	/// declare, nearest base first, each with its parameters and its declaration as written; bit 0
	/// of Flags marks the ones the class already declares. Returned serialized (ObjectSerializer).
	/// </summary>
	public byte[] o(DocumentHandle document, string path, int offset)
	{
		string file = NormalizePath(path);
		var unit = UnitOf(document, path);
		try
		{
			lock (_Lock)
			{
				CheckNotDisposed();
				var result = new ClassDeclaration { Name = "", Methods = new ClassDeclaration.MethodInfo[0] };
				var cursor = LibClang.GetCursorAt(unit.Handle, file, offset);
				while (!LibClang.IsNull(cursor) && !IsClassKind(cursor.Kind) && cursor.Kind != CursorTranslationUnitKind)
					cursor = LibClang.GetSemanticParent(cursor);
				if (LibClang.IsNull(cursor) || !IsClassKind(cursor.Kind))
					return ObjectSerializer.Serialize(result);
				result.Name = LibClang.GetSpelling(cursor);

				var own = new HashSet<string>(Children(cursor).Where(c => c.Kind == LibClang.CursorCXXMethod).Select(c => LibClang.GetDisplayName(c)));
				var methods = new List<ClassDeclaration.MethodInfo>();
				var seen = new HashSet<string>();
				var visited = new HashSet<string>();
				var pending = new Queue<LibClang.CXCursor>(Bases(cursor));
				while (pending.Count > 0)
				{
					var baseClass = pending.Dequeue();
					if (!visited.Add(LibClang.GetUSR(baseClass)))
						continue;
					foreach (var method in Children(baseClass).Where(c => c.Kind == LibClang.CursorCXXMethod && LibClang.IsVirtualMethod(c)))
					{
						string signature = LibClang.GetDisplayName(method);
						if (!seen.Add(signature))
							continue;
						methods.Add(new ClassDeclaration.MethodInfo
						{
							Name = LibClang.GetSpelling(method),
							ClassName = LibClang.GetSpelling(baseClass),
							DeclarationText = DeclarationText(method, unit),
							Parameters = Children(method).Where(c => c.Kind == LibClang.CursorParmDecl).Select(c => new ClassDeclaration.ParameterInfo { Name = LibClang.GetSpelling(c), Type = LibClang.GetCursorTypeSpelling(c) }).ToArray(),
							Flags = own.Contains(signature) ? 1 : 0,
						});
					}
					foreach (var next in Bases(baseClass))
						pending.Enqueue(next);
				}
				result.Methods = methods.ToArray();
				return ObjectSerializer.Serialize(result);
			}
		}
		finally
		{
			unit.Release();
		}
	}

	static bool IsClassKind(int kind)
	{
		return kind == LibClang.CursorClassDecl || kind == LibClang.CursorStructDecl || kind == LibClang.CursorClassTemplate;
	}

	static List<LibClang.CXCursor> Children(LibClang.CXCursor parent)
	{
		var children = new List<LibClang.CXCursor>();
		LibClang.CursorVisitor visitor = (cursor, p, data) =>
		{
			children.Add(cursor);
			return LibClang.ChildVisitResult.Continue;
		};
		LibClang.VisitChildren(parent, visitor);
		return children;
	}

	/// <summary>The definitions of the classes a class derives from directly.</summary>
	static IEnumerable<LibClang.CXCursor> Bases(LibClang.CXCursor classCursor)
	{
		foreach (var specifier in Children(classCursor).Where(c => c.Kind == CursorBaseSpecifier))
		{
			var referenced = LibClang.GetReferenced(specifier);
			if (LibClang.IsNull(referenced))
				continue;
			var definition = LibClang.GetDefinition(referenced);
			yield return LibClang.IsNull(definition) ? referenced : definition;
		}
	}

	/// <summary>A declaration as written in its file (up to its body or its ';'), with its lines joined.</summary>
	string DeclarationText(LibClang.CXCursor cursor, ParsedUnit unit)
	{
		string declFile = LibClang.GetCursorExtent(cursor, out int start, out int end);
		if (declFile == null || end <= start)
			return LibClang.GetDisplayName(cursor);
		string path = NormalizePath(declFile);
		byte[] bytes = unit.Buffers.TryGetValue(path, out var buffered) ? Encoding.UTF8.GetBytes(buffered) : File.Exists(path) ? File.ReadAllBytes(path) : null;
		if (bytes == null || end > bytes.Length)
			return LibClang.GetDisplayName(cursor);
		string text = Encoding.UTF8.GetString(bytes, start, end - start);
		int body = text.IndexOf('{');
		if (body >= 0)
			text = text.Substring(0, body);
		return string.Join(" ", text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim())).Trim();
	}
}
