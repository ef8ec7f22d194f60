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
	public byte[] CheckMacros(DocumentHandle document, string path, string[] names)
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
	public byte[] GetDebugBlock(DocumentHandle document, string path, ParseFlags flags, bool extended)
	{
		using (var parse = Parse(document, path, false, flags))
			return parse.ExportResults().DebugBlock;
	}

	/// <summary>The entity at a byte offset of a file (its id, kind and declaration); an empty lookup when the offset names nothing.</summary>
	public SymbolLookup GetSymbolAt(DocumentHandle document, string path, uint offset, bool flag)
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
	public ArgumentHintResult GetArgumentHints(DocumentHandle document, string path, int line, int column, bool resolveTemplateTypes, bool qualifyTypedefs, string immediateText)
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
	public TypeQueryResult GetDeclarationType(DocumentHandle document, string path, int line, int column, int flags, string name, string text)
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
	public EngineSearch StartRelationSearch(SearchFlags flags, NodeDescriptor[] nodes, OperationTitle operation)
	{
		CheckNotDisposed();
		return new EngineSearch(this, nodes ?? new NodeDescriptor[0], flags);
	}

	internal byte[] Relations(NodeDescriptor[] nodes, SearchFlags flags, EngineSearch progress)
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
	public SnippetExpansionRef GetCompletionTooltip(CompletionSuggestions completions, string path, int line, int column, int flags, string itemName, int kind, string sourceText, string qualifiedName)
	{
		var item = completions?.Items?.FirstOrDefault(i => i.Name == itemName) ?? default(CompletionSuggestions.Item);
		var result = new SnippetExpansionRef { Declaration = item.Text ?? itemName, Comments = string.IsNullOrEmpty(item.Comment) ? new string[0] : item.Comment.Replace("\r\n", "\n").Split('\n') };
		string file = NormalizePath(path);
		var handle = GetLastTranslationUnit(file);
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

	/// <summary>
	/// What a constructor to create from a use needs, for the call whose argument list ends at a
	/// byte offset of a file ("Cls var(a, b)", "Cls(a, b)", "new Cls(a, b)"): the class (Scope),
	/// the arguments with the types they have, the class's fields and its base classes with the
	/// parameters of their constructors. Scope is empty when the class is not found. Returned
	/// serialized (ObjectSerializer).
	/// </summary>
	public byte[] GetConstructorFromUse(DocumentHandle document, string path, int offset)
	{
		string file = NormalizePath(path);
		var unit = UnitOf(document, path);
		try
		{
			lock (_Lock)
			{
				CheckNotDisposed();
				var result = new ClassSymbol { Scope = new CodeModel2.SourceFile(), Arguments = new CodeModel2.FunctionArgument[0], Fields = new ClassSymbol.ParameterInfo[0], BaseClasses = new ClassSymbol.ParameterGroup[0] };
				byte[] bytes = unit.Buffers.TryGetValue(file, out var buffered) ? Encoding.UTF8.GetBytes(buffered) : File.ReadAllBytes(file);
				string text = Encoding.UTF8.GetString(bytes);
				int end = Encoding.UTF8.GetString(bytes, 0, Math.Max(0, Math.Min(offset, bytes.Length))).Length;

				// The ')' that ends the arguments, and the '(' that opens them.
				int close = Math.Min(end, text.Length - 1);
				while (close >= 0 && text[close] != ')')
				{
					if (!char.IsWhiteSpace(text[close]) && close < end - 1)
						break;
					close--;
				}
				if (close < 0 || text[close] != ')')
					return ObjectSerializer.Serialize(result);
				int open = -1, depth = 0;
				for (int p = close - 1; p >= 0; p--)
				{
					if (text[p] == ')')
						depth++;
					else if (text[p] == '(')
					{
						if (depth == 0)
						{
							open = p;
							break;
						}
						depth--;
					}
				}
				if (open < 0)
					return ObjectSerializer.Serialize(result);

				// "Cls var(" names the class before the variable; "Cls(" names it right before '('.
				string last = NameBefore(text, open, out int lastStart);
				string previous = lastStart > 0 ? NameBefore(text, lastStart, out _) : null;
				string className = previous != null && previous != "new" && previous != "return" ? previous : last;
				if (string.IsNullOrEmpty(className))
					return ObjectSerializer.Serialize(result);
				string shortName = className.Contains("::") ? className.Substring(className.LastIndexOf("::", StringComparison.Ordinal) + 2) : className;
				var classEntry = unit.Entries.Where(e => e.Declaration && (e.CursorKind == LibClang.CursorClassDecl || e.CursorKind == LibClang.CursorStructDecl) && (e.QualifiedName == className || e.Name == shortName))
					.OrderByDescending(e => e.Definition).Select(e => (IndexEntry?)e).FirstOrDefault();
				if (classEntry == null)
					return ObjectSerializer.Serialize(result);
				var entry = classEntry.Value;
				var classCursor = LibClang.GetCursorAt(unit.Handle, entry.File, entry.Offset);
				while (!LibClang.IsNull(classCursor) && !IsClassKind(classCursor.Kind) && classCursor.Kind != CursorTranslationUnitKind)
					classCursor = LibClang.GetSemanticParent(classCursor);
				if (LibClang.IsNull(classCursor) || !IsClassKind(classCursor.Kind))
					return ObjectSerializer.Serialize(result);
				var definition = LibClang.GetDefinition(classCursor);
				if (!LibClang.IsNull(definition))
					classCursor = definition;

				LibClang.GetCursorLocation(classCursor, out _, out int classLine, out _);
				result.Scope = new CodeModel2.SourceFile { Name = entry.Name, QualifiedName = entry.QualifiedName, FilePath = entry.File, Line = Math.Max(0, classLine - 1), Kind = entry.Kind };
				result.Fields = Children(classCursor).Where(c => c.Kind == LibClang.CursorFieldDecl)
					.Select(c => new ClassSymbol.ParameterInfo { Name = LibClang.GetSpelling(c), Type = LibClang.GetCursorTypeSpelling(c) }).ToArray();
				result.BaseClasses = Bases(classCursor).Select(b => new ClassSymbol.ParameterGroup
				{
					Name = LibClang.GetSpelling(b),
					Options = Children(b).Where(c => c.Kind == LibClang.CursorConstructor).Select(ctor => new ClassSymbol.ParameterGroup.ParameterOption
					{
						Parameters = Children(ctor).Where(c => c.Kind == LibClang.CursorParmDecl).Select(c => new ClassSymbol.ParameterInfo { Name = LibClang.GetSpelling(c), Type = LibClang.GetCursorTypeSpelling(c) }).ToArray(),
					}).ToArray(),
				}).ToArray();

				result.Arguments = ParseArguments(text, open, close, unit, file);
				return ObjectSerializer.Serialize(result);
			}
		}
		finally
		{
			unit.Release();
		}
	}

	/// <summary>The arguments between the '(' at open and the ')' at close, each with the types it has.</summary>
	static CodeModel2.FunctionArgument[] ParseArguments(string text, int open, int close, ParsedUnit unit, string file)
	{
		var arguments = new List<CodeModel2.FunctionArgument>();
		int start = open + 1, depth = 0;
		for (int p = open + 1; p <= close; p++)
		{
			char ch = p < close ? text[p] : ',';
			if (ch == '(' || ch == '[' || ch == '{')
				depth++;
			else if (ch == ')' || ch == ']' || ch == '}')
				depth--;
			else if (ch == ',' && depth == 0)
			{
				string expression = text.Substring(start, p - start);
				int lead = expression.Length - expression.TrimStart().Length;
				if (expression.Trim().Length > 0)
					arguments.Add(new CodeModel2.FunctionArgument { Expression = expression.Trim(), Types = TypesOf(expression.Trim(), unit, file, Encoding.UTF8.GetByteCount(text.Substring(0, start + lead))) });
				start = p + 1;
			}
		}
		return arguments.ToArray();
	}

	/// <summary>A class or namespace as a scope a declaration can go to.</summary>
	static CodeModel2.SourceFile ScopeOf(LibClang.CXCursor scope)
	{
		string file = LibClang.GetCursorLocation(scope, out _, out int line, out _);
		return new CodeModel2.SourceFile
		{
			Name = LibClang.GetSpelling(scope),
			QualifiedName = QualifiedName(scope, false),
			FilePath = file,
			Line = Math.Max(0, line - 1),
			Kind = KindOf(scope.Kind, false, false),
		};
	}

	/// <summary>The scopes enclosing a cursor that a declaration can go to (namespaces and classes), outermost first.</summary>
	static List<LibClang.CXCursor> EnclosingScopes(LibClang.CXCursor cursor)
	{
		var scopes = new List<LibClang.CXCursor>();
		for (var c = cursor; !LibClang.IsNull(c) && c.Kind != CursorTranslationUnitKind; c = LibClang.GetSemanticParent(c))
			if (IsClassKind(c.Kind) || c.Kind == LibClang.CursorNamespace)
				scopes.Insert(0, c);
		return scopes;
	}

	/// <summary>The class a type spelling names ("Cls", "const ns::Cls &", "Cls *"), from the parse's index.</summary>
	LibClang.CXCursor? ClassNamed(string type, ParsedUnit unit)
	{
		if (string.IsNullOrEmpty(type))
			return null;
		string name = type.Replace("const ", "").Replace("volatile ", "").Replace("struct ", "").Replace("class ", "").TrimEnd('*', '&', ' ').Trim();
		int template = name.IndexOf('<');
		if (template >= 0)
			name = name.Substring(0, template);
		string shortName = name.Contains("::") ? name.Substring(name.LastIndexOf("::", StringComparison.Ordinal) + 2) : name;
		var entry = unit.Entries.Where(e => e.Declaration && (e.CursorKind == LibClang.CursorClassDecl || e.CursorKind == LibClang.CursorStructDecl) && (e.QualifiedName == name || e.Name == shortName))
			.OrderByDescending(e => e.Definition).Select(e => (IndexEntry?)e).FirstOrDefault();
		if (entry == null)
			return null;
		var cursor = LibClang.GetCursorAt(unit.Handle, entry.Value.File, entry.Value.Offset);
		while (!LibClang.IsNull(cursor) && !IsClassKind(cursor.Kind) && cursor.Kind != CursorTranslationUnitKind)
			cursor = LibClang.GetSemanticParent(cursor);
		return LibClang.IsNull(cursor) || !IsClassKind(cursor.Kind) ? (LibClang.CXCursor?)null : cursor;
	}

	/// <summary>
	/// What a function to create from its use needs: the use is the expression of exprLength bytes
	/// at exprStart ("name", "obj.name", "ptr->name" or "Scope::name"), called with the arguments
	/// ending at argumentsEnd, in the statement starting at statementStart. Gives whether it would
	/// be a member (or static member), the scopes it can go to (innermost last), the arguments with
	/// their types and the result type the use expects (the declared type of a variable it
	/// initializes, else void). Returned serialized (ObjectSerializer).
	/// </summary>
	public byte[] GetFunctionFromUse(DocumentHandle document, string path, int exprStart, int exprLength, int argumentsEnd, int statementStart)
	{
		string file = NormalizePath(path);
		var unit = UnitOf(document, path);
		try
		{
			lock (_Lock)
			{
				CheckNotDisposed();
				var result = new CodeModel2 { Kind = CodeModel2.TargetKind.None, Arguments = new CodeModel2.FunctionArgument[0], Files = new CodeModel2.SourceFile[0], TypeNames = new[] { "void" } };
				byte[] bytes = unit.Buffers.TryGetValue(file, out var buffered) ? Encoding.UTF8.GetBytes(buffered) : File.ReadAllBytes(file);
				string text = Encoding.UTF8.GetString(bytes);
				int CharAt(int byteOffset) => Encoding.UTF8.GetString(bytes, 0, Math.Max(0, Math.Min(byteOffset, bytes.Length))).Length;
				int start = CharAt(exprStart), end = CharAt(exprStart + exprLength);
				string expression = text.Substring(start, Math.Max(0, end - start)).Trim();

				// The arguments: from the '(' after the expression to the ')' at argumentsEnd.
				int open = text.IndexOf('(', end);
				int close = Math.Min(CharAt(argumentsEnd), text.Length - 1);
				while (close > open && text[close] != ')')
					close--;
				if (open >= 0 && close > open)
					result.Arguments = ParseArguments(text, open, close, unit, file);

				// Where the function goes: into the class of the object it is called on, into the
				// named scope, or beside the code that uses it.
				int arrow = expression.LastIndexOf("->", StringComparison.Ordinal), dot = expression.LastIndexOf('.'), scope = expression.LastIndexOf("::", StringComparison.Ordinal);
				var useCursor = LibClang.GetCursorAt(unit.Handle, file, exprStart);
				var scopes = EnclosingScopes(useCursor);
				if (arrow > 0 || dot > 0)
				{
					string owner = expression.Substring(0, Math.Max(arrow, dot)).Trim();
					var ownerTypes = TypesOf(owner, unit, file, exprStart);
					var cls = ownerTypes.Length > 0 ? ClassNamed(ownerTypes[0], unit) : null;
					if (cls != null)
					{
						result.Kind = CodeModel2.TargetKind.Member;
						scopes = EnclosingScopes(cls.Value);
					}
				}
				else if (scope > 0)
				{
					string owner = expression.Substring(0, scope).Trim();
					var cls = ClassNamed(owner, unit);
					if (cls != null)
					{
						result.Kind = CodeModel2.TargetKind.StaticMember;
						scopes = EnclosingScopes(cls.Value);
					}
				}
				else
				{
					// A use inside a method of a class makes a member of that class.
					for (var c = useCursor; !LibClang.IsNull(c) && c.Kind != CursorTranslationUnitKind; c = LibClang.GetSemanticParent(c))
					{
						if (c.Kind == LibClang.CursorCXXMethod || c.Kind == LibClang.CursorConstructor || c.Kind == LibClang.CursorDestructor)
						{
							result.Kind = LibClang.IsStaticMethod(c) ? CodeModel2.TargetKind.StaticMember : CodeModel2.TargetKind.Member;
							break;
						}
					}
					if (result.Kind == CodeModel2.TargetKind.None)
						scopes = scopes.Where(s => s.Kind == LibClang.CursorNamespace).ToList();
				}
				result.Files = scopes.Select(ScopeOf).ToArray();

				// The result type: the declared type of the variable the call initializes.
				int statement = Math.Min(CharAt(statementStart), start);
				string before = statement >= 0 && statement < start ? text.Substring(statement, start - statement) : "";
				int assign = before.LastIndexOf('=');
				if (assign > 0 && before.IndexOf("==", StringComparison.Ordinal) < 0)
				{
					string target = NameBefore(before, assign, out int targetStart);
					if (target != null)
					{
						var types = TypesOf(target, unit, file, Encoding.UTF8.GetByteCount(text.Substring(0, statement + targetStart)));
						if (types.Length > 0)
							result.TypeNames = types;
					}
				}
				return ObjectSerializer.Serialize(result);
			}
		}
		finally
		{
			unit.Release();
		}
	}

	/// <summary>
	/// What a variable to declare from its use needs: the use is the expression of exprLength
	/// bytes at exprStart ("name", "obj.name", "ptr->name" or "Cls::name") in the statement at
	/// statementStart, assigned the value of assignLength bytes at assignStart (none when
	/// assignLength is 0 or less). Gives whether it would be a local variable, a member or a static
	/// member, the scopes it can go to (innermost last) and the types it could have (the assigned
	/// value's, best first). Returned serialized (ObjectSerializer).
	/// </summary>
	public byte[] GetVariableFromUse(DocumentHandle document, string path, int exprStart, int exprLength, int statementStart, int assignStart, int assignLength)
	{
		string file = NormalizePath(path);
		var unit = UnitOf(document, path);
		try
		{
			lock (_Lock)
			{
				CheckNotDisposed();
				var result = new VariableInfo { Scopes = new CodeModel2.SourceFile[0], Kind = VariableKind.Local, Declaration = new string[0] };
				byte[] bytes = unit.Buffers.TryGetValue(file, out var buffered) ? Encoding.UTF8.GetBytes(buffered) : File.ReadAllBytes(file);
				string text = Encoding.UTF8.GetString(bytes);
				int CharAt(int byteOffset) => Encoding.UTF8.GetString(bytes, 0, Math.Max(0, Math.Min(byteOffset, bytes.Length))).Length;
				int start = CharAt(exprStart), end = CharAt(exprStart + exprLength);
				string expression = text.Substring(start, Math.Max(0, end - start)).Trim();

				int arrow = expression.LastIndexOf("->", StringComparison.Ordinal), dot = expression.LastIndexOf('.'), scope = expression.LastIndexOf("::", StringComparison.Ordinal);
				var useCursor = LibClang.GetCursorAt(unit.Handle, file, exprStart);
				var scopes = EnclosingScopes(useCursor);
				if (arrow > 0 || dot > 0)
				{
					string owner = expression.Substring(0, Math.Max(arrow, dot)).Trim();
					var ownerTypes = owner == "this" ? new string[0] : TypesOf(owner, unit, file, exprStart);
					var cls = ownerTypes.Length > 0 ? ClassNamed(ownerTypes[0], unit) : null;
					if (cls != null)
						scopes = EnclosingScopes(cls.Value);
					result.Kind = VariableKind.Member;
				}
				else if (scope > 0)
				{
					var cls = ClassNamed(expression.Substring(0, scope).Trim(), unit);
					if (cls != null)
						scopes = EnclosingScopes(cls.Value);
					result.Kind = VariableKind.Static;
				}
				else
				{
					// A name used in a function stays a local variable of it; scopes are where a
					// member or global could go instead.
					result.Kind = VariableKind.Local;
				}
				result.Scopes = scopes.Select(ScopeOf).ToArray();

				if (assignLength > 0)
				{
					int valueStart = CharAt(assignStart), valueEnd = CharAt(assignStart + assignLength);
					string value = text.Substring(valueStart, Math.Max(0, valueEnd - valueStart)).Trim().TrimStart('=').Trim().TrimEnd(';').Trim();
					int lead = text.Substring(valueStart).IndexOf(value.Length > 0 ? value.Substring(0, 1) : " ", StringComparison.Ordinal);
					if (value.Length > 0)
						result.Declaration = TypesOf(value, unit, file, Encoding.UTF8.GetByteCount(text.Substring(0, valueStart + Math.Max(0, lead))));
				}
				return ObjectSerializer.Serialize(result);
			}
		}
		finally
		{
			unit.Release();
		}
	}

	/// <summary>The (possibly qualified) name that ends right before position, skipping spaces; null when there is none.</summary>
	static string NameBefore(string text, int position, out int start)
	{
		int end = position;
		while (end > 0 && char.IsWhiteSpace(text[end - 1]))
			end--;
		start = end;
		while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] == '_' || text[start - 1] == ':'))
			start--;
		string name = text.Substring(start, end - start).Trim(':');
		return name.Length > 0 && !char.IsDigit(name[0]) ? name : null;
	}

	/// <summary>
	/// The types an argument expression has: a literal's own type, else the type clang gives the
	/// expression (or the declaration a name refers to) at its first byte.
	/// </summary>
	static string[] TypesOf(string expression, ParsedUnit unit, string file, int byteOffset)
	{
		if (expression.StartsWith("\"") || expression.StartsWith("L\"") || expression.StartsWith("u8\""))
			return new[] { "const char *" };
		if (expression.StartsWith("'"))
			return new[] { "char" };
		if (expression == "true" || expression == "false")
			return new[] { "bool" };
		if (expression.Length > 0 && (char.IsDigit(expression[0]) || (expression[0] == '.' && expression.Length > 1 && char.IsDigit(expression[1]))))
		{
			string lower = expression.ToLowerInvariant();
			bool hex = lower.StartsWith("0x");
			if (!hex && (lower.Contains(".") || lower.Contains("e")))
				return new[] { lower.EndsWith("f") ? "float" : "double" };
			if (lower.EndsWith("ull") || lower.EndsWith("llu"))
				return new[] { "unsigned long long" };
			if (lower.EndsWith("ll"))
				return new[] { "long long" };
			if (lower.EndsWith("ul") || lower.EndsWith("lu"))
				return new[] { "unsigned long" };
			if (lower.EndsWith("u"))
				return new[] { "unsigned int" };
			if (lower.EndsWith("l"))
				return new[] { "long" };
			return new[] { "int" };
		}
		var cursor = LibClang.GetCursorAt(unit.Handle, file, byteOffset);
		if (LibClang.IsNull(cursor))
			return new string[0];
		string type = LibClang.GetCursorTypeSpelling(cursor);
		if (string.IsNullOrEmpty(type))
		{
			var referenced = LibClang.GetReferenced(cursor);
			if (!LibClang.IsNull(referenced))
				type = LibClang.GetCursorTypeSpelling(referenced);
		}
		return string.IsNullOrEmpty(type) ? new string[0] : new[] { type };
	}

	// CXCursor_CXXBaseSpecifier and CXCursor_TranslationUnit.
	const int CursorBaseSpecifier = 44, CursorTranslationUnitKind = 300;

	/// <summary>
	/// The class at a byte offset of a file and the virtual methods its base classes (and theirs)
	/// declare, nearest base first, each with its parameters and its declaration as written; bit 0
	/// of Flags marks the ones the class already declares. Returned serialized (ObjectSerializer).
	/// </summary>
	public byte[] GetVirtualMethods(DocumentHandle document, string path, int offset)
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
