using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa;

/// <summary>
/// The entities of one parsed file laid out for navigation: which scope (class, namespace) holds
/// which functions, and which entity encloses a place in the text. It is built from the scopes
/// in the parse data (DebugData.Lines) and their regions in the text.
/// </summary>
internal class Navigator
{
	/// <summary>
	/// One entity with a body in the file (a function, or a class or namespace holding others).
	/// </summary>
	public class SymbolInfo
	{
		public struct TextSpan
		{
			public SourceCoordinates StartLocation;
			public SourceCoordinates EndLocation;
		}

		public uint Id;
		public string Name;
		public SymbolKind Kind;
		/// <summary>Offsets of the body in the parsed text.</summary>
		public int StartOffset, EndOffset;
		/// <summary>The body in coordinates of the parsed text.</summary>
		public TextSpan StableSpan;

		public override string ToString()
		{
			return Name ?? "";
		}
	}

	/// <summary>
	/// The functions of the file grouped by the scope that holds them.
	/// </summary>
	public class FileModel
	{
		/// <summary>
		/// A range of offsets with accessors for its ends.
		/// </summary>
		public struct OffsetRange
		{
			public int Start, End;
			public int GetStartOffset() { return Start; }
			public int GetEndOffset() { return End; }
		}

		public class FunctionSpan
		{
			public SymbolInfo Symbol;
			/// <summary>The function's name as the parser wrote it (not normalized).</summary>
			public string Signature;
			public OffsetRange Range;
			/// <summary>The function's entry in the parse data's symbols; its name is formatted for the bar.</summary>
			public DebugData.SymbolInfo Info;
			/// <summary>True when Info comes from the engine's symbol table, whose parameter lists are normalized.</summary>
			public bool NormalizedParameters;
		}

		/// <summary>
		/// One scope and the functions directly in it; the global scope has no symbol.
		/// </summary>
		public class FileFunctions
		{
			public string Name;
			public SymbolInfo Scope;
			public int StartOffset;
			/// <summary>The offset where the scope ends (0 for the global scope).</summary>
			public int EndOffset;
			public List<FunctionSpan> Functions = new List<FunctionSpan>();

			public SymbolKind Kind => Scope?.Kind ?? default(SymbolKind);
			public bool IsGlobal => Scope == null;

			public bool HasScope => !IsGlobal;
		}

		public FileFunctions[] Scopes;
		/// <summary>The parse data's symbol of each entity, by id.</summary>
		public Dictionary<uint, DebugData.SymbolInfo> Symbols;

		public IEnumerable<FileFunctions> AllFiles => Scopes ?? new FileFunctions[0];
	}

	readonly DebugData _Data;
	readonly FoldingRegion[] _Regions;
	readonly List<SymbolInfo> _Entities = new List<SymbolInfo>();

	/// <summary>
	/// True when the parse data has what navigation needs: symbols and scopes.
	/// </summary>
	public static bool CanNavigate(DebugData data)
	{
		return data?.Symbols != null && data.Lines?.Ranges != null;
	}

	public Navigator(DebugData data, FoldingRegion[] regions)
	{
		_Data = data;
		_Regions = regions ?? new FoldingRegion[0];
		var regionById = new Dictionary<uint, FoldingRegion>();
		foreach (var region in _Regions)
			regionById[region.ScopeId] = region;
		foreach (var range in data.Lines.Ranges)
		{
			if (!range.IsValid())
				continue;
			var symbol = data.GetSymbol(range.ScopeId);
			var entity = new SymbolInfo { Id = range.ScopeId, Name = symbol.Name, Kind = symbol.Kind, StartOffset = range.Start, EndOffset = range.End };
			if (regionById.TryGetValue(range.ScopeId, out var r))
				entity.StableSpan = new SymbolInfo.TextSpan { StartLocation = r.Start, EndLocation = r.End };
			else
				entity.StableSpan = new SymbolInfo.TextSpan { StartLocation = SourceCoordinates.Invalid, EndLocation = SourceCoordinates.Invalid };
			_Entities.Add(entity);
		}
		_Entities.Sort((x, y) => x.StartOffset != y.StartOffset ? x.StartOffset.CompareTo(y.StartOffset) : y.EndOffset.CompareTo(x.EndOffset));
	}

	static bool Encloses(SymbolInfo outer, SymbolInfo inner)
	{
		return outer != inner && outer.StartOffset <= inner.StartOffset && inner.EndOffset <= outer.EndOffset;
	}

	/// <summary>
	/// Groups the entities: an entity that holds others is a scope, one that holds none is a
	/// function, listed under the innermost scope that holds it (or the global scope).
	/// </summary>
	public FileModel BuildFileModel(SourceText text)
	{
		var global = new FileModel.FileFunctions { Name = "(global scope)" };
		var scopes = new Dictionary<SymbolInfo, FileModel.FileFunctions>();
		foreach (var entity in _Entities)
		{
			if (_Entities.Any(e => Encloses(entity, e)))
				scopes[entity] = new FileModel.FileFunctions { Name = entity.Name, Scope = entity, StartOffset = entity.StartOffset, EndOffset = entity.EndOffset };
		}
		foreach (var entity in _Entities)
		{
			if (scopes.ContainsKey(entity))
				continue;
			SymbolInfo owner = null;
			foreach (var scope in scopes.Keys)
				if (Encloses(scope, entity) && (owner == null || Encloses(owner, scope)))
					owner = scope;
			var target = owner == null ? global : scopes[owner];
			bool known = _Data.Symbols.TryGetValue(entity.Id, out var info);
			target.Functions.Add(new FileModel.FunctionSpan
			{
				Symbol = entity,
				Info = known ? info : new DebugData.SymbolInfo(entity.Name),
				NormalizedParameters = known,
				Signature = entity.Name,
				Range = new FileModel.OffsetRange { Start = entity.StartOffset, End = entity.EndOffset },
			});
		}
		var result = new List<FileModel.FileFunctions> { global };
		result.AddRange(scopes.Values.OrderBy(s => s.StartOffset));
		return new FileModel { Scopes = result.ToArray(), Symbols = _Data.Symbols };
	}

	/// <summary>
	/// The innermost entity whose body holds the position (coordinates of the parsed text), or
	/// null. With functionsOnly, entities that hold others are skipped.
	/// </summary>
	public SymbolInfo GetStableSymbolEntity(SourceCoordinates position, bool functionsOnly)
	{
		SymbolInfo best = null;
		foreach (var entity in _Entities)
		{
			var span = entity.StableSpan;
			if (!span.StartLocation.Valid || position < span.StartLocation || position > span.EndLocation)
				continue;
			if (functionsOnly && _Entities.Any(e => Encloses(entity, e)))
				continue;
			if (best == null || Encloses(best, entity))
				best = entity;
		}
		return best;
	}
}
