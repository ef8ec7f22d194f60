/*
 * Wraps a native code-browser session and turns its raw results into managed symbol, source and
 * string-table data. BrowserIndexData and StringTable decode buffers and out-parameters from
 * native calls into arrays of entries and UTF-8 strings, and StringTable can merge extra names
 * into an existing table. BrowserSession funnels every call through one session lock and, while a
 * query runs, publishes the active query so a status poll can report progress. Shutdown is shared
 * state: once the native browser reference is cleared, any later session call throws
 * ShutdownException carrying the stored request. SymbolKindExtensions groups symbol kinds and
 * decodes bit fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

using MeldeTia.Tools;

using static System.String;

[Serializable]
public struct BrowserIndexData
{
	[Serializable]
	public struct IndexEntry
	{
		public string Name;
		public string Path;
		public string Kind;
		public EntryAttribute[] Attributes;
		public SymbolDetails Details;
	}

	[Serializable]
	public struct EntryAttribute
	{
		public string Key;
		public string Value;
	}

	public readonly IndexEntry[] Entries;
	public int Version;
	public int StartLine;
	public int EndLine;
	public int ColumnCount;
	public readonly int TotalCount;
	public readonly ScanMode2 Header;
	public readonly bool IsValid;

	/// <summary>
	/// Reads the table header first because its first out value sizes Entries; each entry then
	/// takes its name, path, kind and attribute count, then that many key/value attributes, then
	/// symbol details.
	/// </summary>
	public BrowserIndexData(IDataChannel refs, INativeBuildHost host)
	{
		int dataSize;
		refs.AnalyzeDataTable(out dataSize, out Version, out StartLine, out EndLine, out ColumnCount, out TotalCount, out Header);
		IsValid = refs.IsDirty;
		Entries = new IndexEntry[dataSize];
		for (int l = 0; l < dataSize; l++)
		{
			int eCount;
			refs.GetLibraryEntry(l, out Entries[l].Name, out Entries[l].Path, out Entries[l].Kind, out eCount);
			Entries[l].Attributes = new EntryAttribute[eCount];
			for (int e = 0; e < eCount; e++)
				Entries[l].Attributes[e].Value = refs.GetExportedFunction(l, e, out Entries[l].Attributes[e].Key);
			// A failure while reading details is swallowed, so only that entry's Details stays
			// null and the rest of the table still loads.
			try
			{
				var details = new SymbolDetails();
				details.TypeName = refs.GetSymbolDetails(l, host, out details.Name, out details.Line, out details.Column,
					out details.Signature, out details.Documentation, out details.FilePath);
				Entries[l].Details = details;
			}
			catch { }
		}
	}
}

public struct SourcePosition
{
	public int Line;
	public int Column;
	/// <summary>
	/// Turns zero-based input into one-based fields, so At(0, 0) gives (1,1); IsValid treats
	/// anything below 1 as unset.
	/// </summary>
	public static SourcePosition At(int line, int ch) => new SourcePosition() { Line = line + 1, Column = ch + 1 };
	/// <summary>
	/// Orders by line first and by column only on the same line: (2,9) is before (3,1), and (3,5)
	/// is before (3,7).
	/// </summary>
	public static bool IsBefore(SourcePosition l, SourcePosition r) => l.Line == r.Line ? l.Column < r.Column : l.Line < r.Line;
	public static bool IsAfter(SourcePosition l, SourcePosition r) => l.Line == r.Line ? l.Column > r.Column : l.Line > r.Line;
	public bool IsValid => Line > 0 && Column > 0;
	public override string ToString() => $"({Line},{Column})";
}

[Serializable]
public class SymbolDetails
{
	public string Name;
	public int Line;
	public int Column;
	public string FilePath;
	public string Signature;
	public string Documentation;
	public string TypeName;
}

[Serializable]
public class IndexPayload
{
	public readonly byte[] NodeData;
	public readonly byte[] StringData;
	public readonly int NodeCount;
	public readonly SizeInfo Context;
	public readonly ValidationResult Source;
	public readonly FileLocation Options;

	public IndexPayload(int nodeCount, byte[] nodeData, byte[] stringData, SizeInfo context, ValidationResult source, FileLocation options)
	{
		NodeCount = nodeCount;
		NodeData = nodeData;
		StringData = stringData;
		Context = context;
		Options = options;
		Source = source;
	}
}

public struct TextSpan2
{
	public int StartOffset;
	public int Length;

	/// <summary>
	/// Length is End minus Start in character offsets, so a reversed range gives a negative length
	/// and HasLength is false.
	/// </summary>
	public TextSpan2(TextRange range)
	{
		StartOffset = range.Start.CharOffset;
		Length = range.End.CharOffset - range.Start.CharOffset;
	}

	public bool HasLength => Length > 0;
}

public class StringTable
{
	public readonly SuggestionRecord[] Nodes;
	public readonly byte[] Text;
	public readonly FileLocation Source;
	public readonly SizeInfo Config;
	public readonly ValidationResult Owner;
	public readonly string Key;
	public readonly int Limit;
	public readonly int Capacity;
	public TextSpan2 Span;

	/// <summary>
	/// Nodes always gets NodeCount slots, but they are filled from NodeData only when the buffer
	/// holds NodeCount whole records; otherwise they stay default.
	/// </summary>
	public StringTable(IndexPayload payload, string key = null, int limit = -1, int capacity = -1)
	{
		Key = key;
		Limit = limit;
		Capacity = capacity;
		Config = payload.Context;
		Text = payload.StringData;
		Owner = payload.Source;
		Source = payload.Options;
		Nodes = new SuggestionRecord[payload.NodeCount];
		if (payload.NodeCount != 0)
		{
			// With a 24-byte record and three nodes, NodeData must hold at least 72 bytes, and
			// record i is read from offset i * 24.
			int recordSize = Marshal.SizeOf(typeof(SuggestionRecord));
			if (recordSize * payload.NodeCount <= payload.NodeData.Length)
			{
				for (int i = 0; i < payload.NodeCount; i++)
					Nodes[i].ReadFrom(payload.NodeData, i * recordSize, recordSize);
			}
		}
	}

	public int Count => Nodes.Length;

	/// <summary>
	/// A node's Line is used as the byte offset into Text and its Column as the byte length; null
	/// comes back for an out-of-range index or a span that would run past the end of Text.
	/// </summary>
	public string GetString(int index)
	{
		if (index < 0 || index >= Nodes.Length)
			return null;
		if (Nodes[index].Line < 0 || Nodes[index].Column > Text.Length)
			return null;
		int remaining = Text.Length - Nodes[index].Line;
		if (Nodes[index].Column < 0 || Nodes[index].Column > remaining)
			return null;
		return Encoding.UTF8.GetString(Text, Nodes[index].Line, Nodes[index].Column);
	}

	/// <summary>
	/// Compares a node's bytes against the string one position at a time, then by length, so a
	/// prefix sorts first: "ab" against "abc" gives a negative result.
	/// </summary>
	static int CompareNode(ref SuggestionRecord node, byte[] text, string str)
	{
		int count = Math.Min(str.Length, node.Column);
		for (int i = 0; i < count; i++)
		{
			if (text[node.Line + i] != str[i])
				return text[node.Line + i] - str[i];
		}
		return node.Column - str.Length;
	}

	static SuggestionRecord AppendString(string str, List<byte> buffer)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(str);
		buffer.AddRange(bytes);
		return new SuggestionRecord()
		{
			Category = ScanMode.None,
			Level = Priority.Low,
			Action = CvModifiers.None,
			Kind = default(StatusCode),
			Column = bytes.Length,
			Line = buffer.Count - bytes.Length,
			Length = 0
		};
	}

	/// <summary>
	/// Merges the sorted new strings into the sorted existing nodes. The text buffer starts as a
	/// copy of the old text, so kept nodes stay valid, and new strings are appended after it.
	/// </summary>
	public StringTable(StringTable table, List<string> strings)
	{
		Source = table.Source;
		Config = table.Config;
		Owner = table.Owner;
		Key = table.Key;
		Limit = table.Limit;
		Capacity = table.Capacity;

		var buffer = new List<byte>(table.Text);
		var nodes = new List<SuggestionRecord>();
		int stringIndex = 0;
		int nodeIndex = 0;

		while (stringIndex < strings.Count && nodeIndex < table.Nodes.Length)
		{
			int cmp = CompareNode(ref table.Nodes[nodeIndex], table.Text, strings[stringIndex]);
			// On an equal match the old node is dropped and a fresh record for the new string
			// takes its place, so there are no duplicates; the old bytes remain in Text but
			// nothing refers to them.
			if (cmp == 0)
			{
				nodes.Add(AppendString(strings[stringIndex++], buffer));
				nodeIndex++;
			}
			else if (cmp < 0)
				nodes.Add(table.Nodes[nodeIndex++]);
			else
				nodes.Add(AppendString(strings[stringIndex++], buffer));
		}

		// Whichever list is left over is copied as is. For nodes "a","c" and strings "b","c", the
		// result is a (kept), b (appended), c (replaced).
		while (stringIndex < strings.Count)
			nodes.Add(AppendString(strings[stringIndex++], buffer));

		for (; nodeIndex < table.Nodes.Length; nodeIndex++)
			nodes.Add(table.Nodes[nodeIndex]);

		Text = buffer.ToArray();
		Nodes = nodes.ToArray();
	}
}

public class BrowserSession : DisposableBase
{
	INativeCodeBrowser browser;
	readonly DatabaseBuilder builder;
	readonly int generation;
	IWaitHandleSource2 activeQuery;
	SourceIndex activeIndex;
	BrowserFlags flags;
	global::SymbolReference shutdownRequest;

	/// <summary>
	/// Creating a SessionLock enters sessionLock at once, so each use must sit in a using block to
	/// release it again.
	/// </summary>
	SessionLock Lock() => new SessionLock(this);

	/// <summary>
	/// sessionLock serialises native calls, queryLock guards activeQuery and activeIndex for
	/// GetStatus, and runLock lets only one RunQuery run at a time.
	/// </summary>
	readonly object sessionLock = new object();
	readonly ManualResetEvent cancelEvent = new ManualResetEvent(false);
	readonly object queryLock = new object();
	readonly object runLock = new object();

	public BrowserSession(DatabaseBuilder builder, INativeCodeBrowser browser)
	{
		this.browser = browser;
		this.builder = builder;
		generation = builder.GetGeneration(false);
	}

	/// <summary>
	/// Nothing in this class resets cancelEvent, so after Cancel every RunQuery wait returns as
	/// cancelled at once; Terminate then drops the native browser.
	/// </summary>
	public void Cancel()
	{
		cancelEvent.Set();
		Terminate(new global::SymbolReference(Priority5.Level2, null));
	}

	public SourceIndex.SourceLocation GetLocation(uint id)
	{
		var location = default(SourceIndex.SourceLocation);
		using (var lck = Lock())
			lck.Session.GetSourceLocation(id, out location.FileName, out location.Line);
		return location;
	}

	/// <summary>
	/// Returns the reader's full contents while the session lock is held, or null if the native
	/// side created no reader; the guard releases the reader either way.
	/// </summary>
	public byte[] ReadBuffer(uint fileId, uint offset, uint size, params DiagnosticEntry[] entries)
	{
		using (var lck = Lock())
		using (SourceIndex.ComReleaseGuard<INativeBufferReader> reader = SourceIndex.Guard<INativeBufferReader>(lck.Session.CreateBufferReader(fileId, offset, size, entries, entries.Length)))
		{
			if (reader.Target != null)
				return SourceIndex.ReadAllBytes(reader.Target);
		}
		return null;
	}

	public void Disconnect() => browser?.Disconnect();

	public uint LookupId(string name)
	{
		using (var lck = Lock())
			return lck.Session.LookupId(name);
	}

	public string[] GetLines(uint id)
	{
		using (var lck = Lock())
			return lck.Session.GetLines(id)?.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
	}

	/// <summary>
	/// Reports the index's own operation first, tagged with the sspUpdatingGFT phase; otherwise it
	/// asks the native query. With no query running it reports sspDone with zero totals.
	/// </summary>
	public SourceIndex.SearchOperation.SearchProgress GetStatus()
	{
		var progress = default(SourceIndex.SearchOperation.SearchProgress);
		lock (queryLock)
		{
			var index = activeIndex;
			if (index != null && activeQuery != null)
			{
				var operation = index.CurrentOperation;
				if (operation != null)
				{
					return new SourceIndex.SearchOperation.SearchProgress
					{
						Done = operation.Progress,
						Total = operation.Total,
						Label = operation.StatusText,
						Phase = CppEngine.SymbolSearchPhase.sspUpdatingGFT
					};
				}
				activeQuery.Lookup(out progress.Phase, out progress.Label, out progress.Path, out progress.Done, out progress.Total);
			}
			else
			{
				progress = new SourceIndex.SearchOperation.SearchProgress
				{
					Done = 0,
					Total = 0,
					Label = null,
					Phase = CppEngine.SymbolSearchPhase.sspDone
				};
			}
		}
		return progress;
	}

	/// <summary>
	/// activeQuery and activeIndex are set before waiting, so GetStatus can poll progress during
	/// the wait. WaitAny returns 0 only for the completion handle; index 1 means cancelEvent fired,
	/// so the query is reset and OperationCanceledException is thrown.
	/// </summary>
	public int RunQuery(SourceIndex index, Priority priority = Priority.Normal)
	{
		lock (runLock)
		{
			IWaitHandleSource handle = null;
			int result = -1;
			lock (queryLock)
			{
				activeQuery = index.BeginQuery(this, priority, out handle);
				activeIndex = index;
			}
			try
			{
				// The event object only adopts the native wait handle so that it can be passed to
				// WaitAny alongside cancelEvent.
				var completed = new ManualResetEvent(false) { SafeWaitHandle = handle.WaitHandle };
				if (WaitHandle.WaitAny(new WaitHandle[] { completed, cancelEvent }) != 0)
				{
					activeQuery.Reset();
					throw new OperationCanceledException();
				}
				using (var lck = Lock())
					lck.Session.ExecuteQuery(activeQuery);
				// The result is read only after ExecuteQuery, and the finally block releases both
				// COM objects and clears the shared fields under queryLock, so GetStatus goes back
				// to idle even on failure.
				result = handle.Handle;
			}
			finally
			{
				if (handle != null)
					Marshal.ReleaseComObject(handle);
				lock (queryLock)
				{
					Marshal.ReleaseComObject(activeQuery);
					activeQuery = null;
					activeIndex = null;
				}
			}
			return result;
		}
	}

	public ScreenMetrics Fetch()
	{
		var metrics = default(ScreenMetrics);
		using (var lck = Lock())
			lck.Session.GetMetrics(ref metrics);
		return metrics;
	}

	/// <summary>
	/// A null kinds array is sent with count 0, and length is passed by reference, so TokenInfo
	/// holds the length as the native side updated it.
	/// </summary>
	public TokenInfo Search(string text, LanguageTokenType[] kinds, uint length, int flags)
	{
		using (var lck = Lock())
		{
			var session = lck.Session;
			byte[] kindBytes = kinds?.Select(k => (byte)k).ToArray();
			int index = session.Search(text, kindBytes, kinds != null ? kinds.Length : 0, flags, ref length);
			return new TokenInfo { Index = index, Length = length };
		}
	}

	public void SetPaths(string[] paths)
	{
		using (var lck = Lock())
			lck.Session.SetPaths(paths != null ? paths.Length : 0, paths);
	}

	/// <summary>
	/// The setter stores the value and then pushes it to the native session; the getter returns
	/// only the cached field and never queries the native side.
	/// </summary>
	BrowserFlags Flags
	{
		get => flags;
		set
		{
			flags = value;
			using (var lck = Lock())
				lck.Session.SetFlags(flags);
		}
	}

	public bool IsDeferred
	{
		get => (Flags & BrowserFlags.Deferred) != 0;
		set
		{
			if (value)
				Flags |= BrowserFlags.Deferred;
			else
				Flags &= ~BrowserFlags.Deferred;
		}
	}

	public bool IsBusy
	{
		get => (Flags & BrowserFlags.Busy) != 0;
		set
		{
			if (value)
				Flags |= BrowserFlags.Busy;
			else
				Flags &= ~BrowserFlags.Busy;
		}
	}

	internal event Action<BrowserSession> Closed;

	/// <summary>
	/// shutdownRequest is stored before the browser is cleared, so a SessionLock that then finds no
	/// browser throws with this request. Interlocked.Exchange lets only the first caller shut down,
	/// release the object and raise Closed.
	/// </summary>
	internal void Terminate(global::SymbolReference request)
	{
		shutdownRequest = request;
		var existing = Interlocked.Exchange(ref browser, null);
		if (existing != null)
		{
			existing.Shutdown();
			Marshal.ReleaseComObject(existing);
			Closed?.Invoke(this);
		}
	}

	/// <summary>
	/// Dispose passes Level0 where Cancel passes Level2; whichever runs first sets the request that
	/// a later ShutdownException carries.
	/// </summary>
	public override void Dispose()
	{
		Terminate(new global::SymbolReference(Priority5.Level0, null));
		var existing = Interlocked.Exchange(ref browser, null);
		if (existing != null)
			Marshal.ReleaseComObject(existing);
		base.Dispose();
	}

	/// <summary>
	/// The StartLine value returned by ReadSource is used as the byte count both for the array and
	/// for the copy.
	/// </summary>
	public byte[] ReadSource(TaskState state, int line, int count, out SourceLocation5 location)
	{
		using (var lck = Lock())
		{
			lck.Session.ReadSource(state, line, count, out location);
			byte[] data = new byte[location.StartLine];
			lck.Session.CopySourceData(location.StartLine, data);
			return data;
		}
	}

	public void SetEnabled(uint id, bool enable, bool recursive = false)
	{
		using (var lck = Lock())
		{
			if (recursive)
			{
				lck.Session.SetEnabled(id, enable ? EnableMode.EnabledRecursive : EnableMode.DisabledRecursive);
				return;
			}
			lck.Session.SetEnabled(id, enable ? EnableMode.Enabled : EnableMode.Disabled);
		}
	}

	/// <summary>
	/// generation is captured in the constructor, so a later change in the builder's generation
	/// reports Outdated while the browser is still present.
	/// </summary>
	public ServiceResult GetConnectionState()
	{
		if (browser == null)
			return new ServiceResult(ConnectionMode.Disconnected, null);
		if (generation != builder.GetGeneration(false))
			return new ServiceResult(ConnectionMode.Outdated, null);
		return new ServiceResult(ConnectionMode.Connected, null);
	}

	public struct SymbolInfo2
	{
		public uint Id;
		public int RawFlags;
		public string Label;
		/// <summary>
		/// RawFlags packs kind in bits 0 to 5, expansion state in bits 6 and 7 and depth in bits 8
		/// to 15. For example, 0x243 gives kind 3, state 1 and depth 2.
		/// </summary>
		public LanguageTokenType Kind => (LanguageTokenType)(RawFlags & 0x3F);
		public ExpansionState Access => (ExpansionState)((RawFlags >> 6) & 3);
		public int Depth => (RawFlags >> 8) & 0xFF;

		/// <summary>
		/// Indentation and the three-character expansion marker are added only when indentString is
		/// non-empty, so ToString gives the escaped label and kind alone.
		/// </summary>
		public string Format(string indentString)
		{
			var pfx = "";
			if (!IsNullOrEmpty(indentString))
			{
				for (int i = 0; i < Depth; i++)
					pfx += indentString;

				switch (Access)
				{
					case ExpansionState.Leaf:
						pfx += "   ";
						break;
					case ExpansionState.Expanded:
						pfx += "[-]";
						break;
					case ExpansionState.Collapsed:
						pfx += "[+]";
						break;
				}
			}

			return pfx + $"{ScopeName.Escape(Label, ContextInfo.SingleLine)} [{Kind}]";
		}

		public override string ToString() => Format(null);
	}

	/// <summary>
	/// Holds sessionLock from construction to Dispose; Session throws ShutdownException instead of
	/// returning null once the browser has been terminated.
	/// </summary>
	class SessionLock : IDisposable
	{
		readonly BrowserSession owner;

		public INativeCodeBrowser Session => owner.browser ?? throw new ShutdownException(owner.shutdownRequest);

		public SessionLock(BrowserSession owner)
		{
			this.owner = owner;
			Monitor.Enter(owner.sessionLock);
		}

		public void Dispose() => Monitor.Exit(owner.sessionLock);
	}

	public struct SymbolEntry
	{
		public byte RawKind;
		public string Name;
		public string QualifiedName;
		public SymbolReference[] References;

		public string DisplayName => IsNullOrEmpty(QualifiedName) ? Name : QualifiedName;
		public LanguageTokenType Category => (LanguageTokenType)RawKind;
		public override string ToString() => ScopeName.Escape(Name, ContextInfo.SingleLine);

		/// <summary>
		/// Writes the escaped name, the qualified name in brackets when present and the kind, then
		/// one tab-indented line for each reference; a null References array writes none.
		/// </summary>
		public void WriteTo(StringWriter writer)
		{
			writer.Write(ScopeName.Escape(Name, ContextInfo.SingleLine));
			if (!IsNullOrEmpty(QualifiedName))
				writer.Write(" [" + ScopeName.Escape(QualifiedName, ContextInfo.SingleLine) + "]");
			writer.WriteLine($" <{Category}>");
			foreach (var e in DataExtensions.EnsureNotNull(References))
				e.WriteLineTo(writer, "\t");
		}
	}

	public struct SymbolReference
	{
		public string Text;
		public string Alias;
		public byte RawCategory;
		public byte RawKind;
		public byte Access;
		public byte SemanticKind;

		bool HasFlag(ReferenceFlags flag) => (Access & (byte)flag) != 0;

		public SemanticReference SemanticKindValue => (SemanticReference)SemanticKind;

		/// <summary>
		/// A set Write bit always gives a Reference edge; otherwise the edge comes from
		/// RawCategory. Either way the Read bit is passed along.
		/// </summary>
		public CallHierarchyNode Accessor
		{
			get
			{
				if (HasFlag(ReferenceFlags.Write))
					return new CallHierarchyNode(EdgeKind.Reference, HasFlag(ReferenceFlags.Read));

				return CallHierarchyNode.Create((ExitCode)RawCategory, HasFlag(ReferenceFlags.Read));
			}
		}

		public string DisplayText => IsNullOrEmpty(Alias) ? Text : Alias;
		/// <summary>
		/// AliasText returns Text only when an alias exists, because DisplayText then shows the
		/// alias instead.
		/// </summary>
		public string AliasText => IsNullOrEmpty(Alias) ? null : Text;
		public LanguageTokenType ReferenceKind => (LanguageTokenType)RawKind;
		public override string ToString() => ScopeName.Escape(Text, ContextInfo.SingleLine);

		/// <summary>
		/// An aliased reference gives a Normal-verbosity entry, and a plain one gives None; both
		/// carry Text, not the alias.
		/// </summary>
		public DiagnosticEntry ToDeclaration(uint id = uint.MaxValue)
		{
			if (!IsNullOrEmpty(Alias))
				return new DiagnosticEntry(id, VerbosityLevel.Normal, Text);
			return new DiagnosticEntry(id, VerbosityLevel.None, Text);
		}

		internal void WriteLineTo(StringWriter dest, string indent)
		{
			dest.Write(indent);
			// "<=" marks a reference with the Read bit set, and "=>" marks every other reference,
			// including write-only ones.
			if (HasFlag(ReferenceFlags.Read))
				dest.Write("<=");
			else
				dest.Write("=>");
			dest.Write(ScopeName.Escape(Text, ContextInfo.SingleLine));
			if (!IsNullOrEmpty(Alias))
				dest.Write(" [" + ScopeName.Escape(Alias, ContextInfo.SingleLine) + "]");
			dest.Write($" <{ReferenceKind}>");
			dest.Write($" @{SemanticKindValue} //{Accessor}");
			dest.WriteLine();
		}
	}

	/// <summary>
	/// Read and Write are bits 1 and 4 of the Access byte; bit 2 has no name here and HasFlag
	/// ignores it.
	/// </summary>
	[Flags]
	enum ReferenceFlags
	{
		None = 0,
		Read = 1,
		Write = 4,
	}

	[Serializable]
	public struct TokenInfo
	{
		public int Index;
		public uint Length;
	}

	public struct SymbolCollection
	{
		public SymbolInfo2[] Nodes;
	}
}

[Serializable]
public struct ServiceResult
{
	public readonly ConnectionMode Status;
	public readonly string Message;

	public ServiceResult(ConnectionMode status, string message = null)
	{
		Status = status;
		Message = message;
	}
}

[Serializable]
public class ShutdownException : Exception
{
	public readonly SymbolReference Request;

	/// <summary>
	/// The serialization constructor and GetObjectData must use the same "ShutdownRequest" key, or
	/// the request is lost when the exception is deserialised.
	/// </summary>
	public ShutdownException(SymbolReference request) : base("The remote code browser has been shutdown")
	{
		Request = request;
	}

	protected ShutdownException(SerializationInfo info, StreamingContext context) : base(info, context)
	{
		Request = (SymbolReference)info.GetValue("ShutdownRequest", typeof(SymbolReference));
	}

	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		info.AddValue("ShutdownRequest", Request);
	}
}

public static class SymbolKindExtensions
{
	/// <summary>
	/// Any kind not listed, including new enum values, maps to "Unknown".
	/// </summary>
	public static string ToDisplayName(this LanguageTokenType type)
	{
		switch (type)
		{
			case LanguageTokenType.rstClassTemplate: return "Class template";
			case LanguageTokenType.rstEnumConstant: return "Enum constant";
			case LanguageTokenType.rstField: return "Field";
			case LanguageTokenType.rstFunctionTemplate: return "Function template";
			case LanguageTokenType.rstFunction: return "Function";
			case LanguageTokenType.rstLabel: return "Label";
			case LanguageTokenType.rstLocalVar: return "Local variable";
			case LanguageTokenType.rstMacro: return "Preprocessor macro";
			case LanguageTokenType.rstMethod: return "Method";
			case LanguageTokenType.rstStaticMethod: return "Static method";
			case LanguageTokenType.rstNamespace: return "Namespace";
			case LanguageTokenType.rstParameter: return "Function argument";
			case LanguageTokenType.rstStaticField: return "Static field";
			case LanguageTokenType.rstStaticFunction: return "Static function";
			case LanguageTokenType.rstEnum: return "Enum";
			case LanguageTokenType.rstGlobalVar: return "Variable";
			case LanguageTokenType.rstConstructor: return "Constuctor/destructor";
			case LanguageTokenType.rstTemplateTypeArg: return "Template type";
			case LanguageTokenType.rstTemplateValueArg: return "Template value";
			case LanguageTokenType.rstVirtualMethod: return "Virtual method";
			case LanguageTokenType.rstVirtualDestructor: return "Virtual destructor";
			case LanguageTokenType.rstImplicitMethod: return "Implicit method";
			case LanguageTokenType.rstRootNamespace: return "Translation unit";
			case LanguageTokenType.rstPureVirtualMethod: return "Pure virtual method";
			case LanguageTokenType.rstFirstClassFP: return "Function pointer";
			case LanguageTokenType.rstFuncPtrField: return "Function pointer field";
			case LanguageTokenType.rstStaticFuncPtrField: return "Function pointer static field";
			case LanguageTokenType.rstFuncPtr: return "Function pointer";
			case LanguageTokenType.rstStruct: return "Struct";
			case LanguageTokenType.rstType: return "Class";
			case LanguageTokenType.rstTypedef: return "Typedef";
			default: return "Unknown";
		}
	}

	public static bool IsFunctionKind(this LanguageTokenType type)
	{
		switch (type)
		{
			case LanguageTokenType.rstFunctionTemplate:
			case LanguageTokenType.rstFunction:
			case LanguageTokenType.rstMethod:
			case LanguageTokenType.rstStaticMethod:
			case LanguageTokenType.rstStaticFunction:
			case LanguageTokenType.rstConstructor:
			case LanguageTokenType.rstVirtualMethod:
			case LanguageTokenType.rstVirtualDestructor:
			case LanguageTokenType.rstPureVirtualMethod: return true;
			default: return false;
		}
	}

	/// <summary>
	/// The kind groups overlap: rstFuncPtr counts as both a variable and a local, and the field
	/// kinds also count as variables.
	/// </summary>
	public static bool IsVariableKind(this LanguageTokenType type)
	{
		switch (type)
		{
			case LanguageTokenType.rstField:
			case LanguageTokenType.rstLocalVar:
			case LanguageTokenType.rstParameter:
			case LanguageTokenType.rstStaticField:
			case LanguageTokenType.rstGlobalVar:
			case LanguageTokenType.rstFirstClassFP:
			case LanguageTokenType.rstFuncPtrField:
			case LanguageTokenType.rstStaticFuncPtrField:
			case LanguageTokenType.rstFuncPtr:
				return true;
			default:
				return false;
		}
	}

	public static bool IsStaticOrField(this LanguageTokenType type)
	{
		switch (type)
		{
			case LanguageTokenType.rstField:
			case LanguageTokenType.rstStaticField:
			case LanguageTokenType.rstFuncPtrField:
			case LanguageTokenType.rstStaticFuncPtrField:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Prefixes end with a space so they can be put straight before a name; kinds with no prefix
	/// return null, not an empty string.
	/// </summary>
	public static string GetKindPrefix(this LanguageTokenType type)
	{
		switch (type)
		{
			case LanguageTokenType.rstVirtualMethod:
			case LanguageTokenType.rstVirtualDestructor:
			case LanguageTokenType.rstPureVirtualMethod:
				return "virtual ";
			case LanguageTokenType.rstTypedef:
				return "typedef ";
			case LanguageTokenType.rstStaticMethod:
			case LanguageTokenType.rstStaticField:
			case LanguageTokenType.rstStaticFunction:
			case LanguageTokenType.rstStaticFuncPtrField:
				return "static ";
			case LanguageTokenType.rstNamespace:
				return "namespace ";
			default:
				return null;
		}
	}

	public static bool IsTypeKind(this LanguageTokenType type)
	{
		if (type == LanguageTokenType.rstEnum || type == LanguageTokenType.rstStruct || type == LanguageTokenType.rstType || type == LanguageTokenType.rstTypedef)
			return true;
		else
			return false;
	}

	public static bool IsLocalKind(this LanguageTokenType type)
	{
		switch (type)
		{
			case LanguageTokenType.rstLocalVar:
			case LanguageTokenType.rstParameter:
			case LanguageTokenType.rstTemplateTypeArg:
			case LanguageTokenType.rstTemplateValueArg:
			case LanguageTokenType.rstFuncPtr:
				return true;
			default:
				return false;
		}
	}

	public static bool IsReadable(this ConnectionState2 kind)
	{
		switch (kind)
		{
			case ConnectionState2.Failed:
			case ConnectionState2.Connected:
			case ConnectionState2.Reconnecting:
				return true;
			default:
				return false;
		}
	}

	public static bool IsWritable(this ConnectionState2 kind)
	{
		switch (kind)
		{
			case ConnectionState2.Connecting:
			case ConnectionState2.Connected:
			case ConnectionState2.Closed:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Throws when the Semantic flag is set; otherwise the low six bits are returned as an
	/// ErrorKind.
	/// </summary>
	public static ErrorKind GetReferenceKind(this SemanticFlags id)
	{
		if (HasReferenceFlags(id))
			throw new Exception("This access flag set does not contain reference flags");
		return (ErrorKind)((int)id & 0x3F);
	}

	/// <summary>
	/// HasFlag is true if any bit of id is set, and WithoutReferenceFlags clears the low six bits
	/// that the kind getters decode.
	/// </summary>
	public static SemanticFlags WithoutReferenceFlags(this SemanticFlags id) => id & ~(SemanticFlags)0x3F;
	public static bool HasFlag(this SemanticFlags value, SemanticFlags id) => (value & id) != 0;
	public static bool HasReferenceFlags(this SemanticFlags id) => HasFlag(id, SemanticFlags.Semantic);

	/// <summary>
	/// Requires the Semantic flag, then reads the same low six bits as a SemanticReference.
	/// </summary>
	public static SemanticReference GetSemanticKind(this SemanticFlags id)
	{
		if (!HasReferenceFlags(id))
			throw new Exception("This access flag set does not contain semantic flags");
		return (SemanticReference)((int)id & 0x3F);
	}

	/// <summary>
	/// The range is inclusive, so values 5 and 11 count as declarations and 4 and 12 do not.
	/// </summary>
	public static bool IsDeclarationKind(this QueryKind kind)
	{
		int value = (int)kind;
		return value >= 5 && value <= 11;
	}
}
