using System.Collections.Generic;
using System.Linq;
using ZalmeZa;

/// <summary>
/// Pairs of an address (usually an offset in a parsed text) with the data found there, and the
/// mapping of such offsets to line/column coordinates (done by SourceRangeMapper).
/// </summary>
internal static class PairUtilities
{
	public struct Pair<TFirst, TSecond>
	{
		public TFirst First;
		public TSecond Second;

		public Pair(TFirst first, TSecond second)
		{
			First = first;
			Second = second;
		}
	}

	/// <summary>
	/// Maps the offsets of the items to coordinates in the text, keeping each item's data. The
	/// result is in ascending order of offset; offsets past the text end are dropped. The input
	/// list is left as it is.
	/// </summary>
	public static List<Pair<KeyValuePair<SourceCoordinates, int>, T>> MapToCoordinates<T>(SourceText text, List<Pair<int, T>> items)
	{
		var addressed = items.Select(p => new SourceRangeMapper.AddressedItem<int, T>(p.First, p.Second)).ToList();
		return SourceRangeMapper.TranslateRanges(text, addressed)
			.Select(r => new Pair<KeyValuePair<SourceCoordinates, int>, T>(r.Address, r.Data))
			.ToList();
	}

	/// <summary>
	/// The regions of the scopes in the parse data, in coordinates of the text. Scopes that span
	/// fewer lines than the options ask for are left out.
	/// </summary>
	public static FoldingRegion[] GetFoldingRegions(DebugData data, SourceText text, ParserOptions options)
	{
		if (data?.Lines?.Ranges == null || text == null)
			return new FoldingRegion[0];
		var ends = new List<Pair<int, int>>();
		for (int i = 0; i < data.Lines.Ranges.Count; i++)
		{
			var range = data.Lines.Ranges[i];
			if (!range.IsValid())
				continue;
			ends.Add(new Pair<int, int>(range.Start, i));
			ends.Add(new Pair<int, int>(range.End, i));
		}
		var starts = new Dictionary<int, SourceCoordinates>();
		var regions = new List<FoldingRegion>();
		int minLines = options?.MinimumFoldedLines ?? 0;
		foreach (var mapped in MapToCoordinates(text, ends))
		{
			int index = mapped.Second;
			if (!starts.TryGetValue(index, out var start))
			{
				starts[index] = mapped.First.Key;
				continue;
			}
			var end = mapped.First.Key;
			if (end.Line - start.Line + 1 >= minLines)
				regions.Add(new FoldingRegion(start, end, data.Lines.Ranges[index].ScopeId));
		}
		return regions.ToArray();
	}
}
