/*
 * Converts character offsets in a SourceText into line and column coordinates. TranslateRanges
 * does the work for any batch of tagged offsets in one forward scan over the lines. LocateOffset
 * wraps it for a single offset, and TranslateEntities uses it to fill in the Start and End of a
 * Segment for each entity of a compiled unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa;

public class SourceRangeMapper
{
	public struct AddressedItem<_AddressTy, _DataTy>
	{
		public readonly _AddressTy Address;
		public readonly _DataTy Data;

		public AddressedItem(_AddressTy address, _DataTy data)
		{
			Address = address;
			Data = data;
		}
	}

	struct RangeMarker
	{
		public Segment Entity;
		public bool IsEnd;
	}

	public static List<AddressedItem<KeyValuePair<SourceCoordinates, int>, _DataTy>> TranslateRanges<_DataTy>(SourceText text, List<AddressedItem<int, _DataTy>> items)
	{
		items.Sort((x, y) => x.Address.CompareTo(y.Address));
		List<AddressedItem<KeyValuePair<SourceCoordinates, int>, _DataTy>> rv = new List<AddressedItem<KeyValuePair<SourceCoordinates, int>, _DataTy>>() { Capacity = items.Count };

		int[] addresses = new int[items.Count];
		for (int i = 0; i < items.Count; i++)
			addresses[i] = items[i].Address;
		// Addresses go through OffsetAdjuster.ConvertOffsets only for multibyte text; the scan
		// below compares them with positions in Text.
		if (text.IsMultiByte)
			OffsetAdjuster.ConvertOffsets(text.Bytes, addresses);

		int idx = 0, line = 0, lineStart = 0;
		while (lineStart < text.Text.Length)
		{
			int nextLineStart = text.Text.IndexOf('\n', lineStart);
			if (nextLineStart == -1)
				nextLineStart = text.Text.Length;
			else
				nextLineStart++;

			while (idx < items.Count && (addresses[idx] < nextLineStart || (addresses[idx] == nextLineStart && nextLineStart == text.Text.Length && text.Text[nextLineStart - 1] != '\n')))
				rv.Add(new AddressedItem<KeyValuePair<SourceCoordinates, int>, _DataTy>(new KeyValuePair<SourceCoordinates, int>(new SourceCoordinates(line, addresses[idx] - lineStart), addresses[idx]), items[idx++].Data));

			// Stops once every offset is placed, without scanning the rest of the text.
			if (idx >= items.Count)
				break;
			lineStart = nextLineStart;
			line++;
		}
		// An offset equal to the text length that was not placed above lands on the line after the
		// last one scanned, at column 0. Offsets beyond the length are dropped.
		while (idx < items.Count && addresses[idx] == text.Text.Length)
			rv.Add(new AddressedItem<KeyValuePair<SourceCoordinates, int>, _DataTy>(new KeyValuePair<SourceCoordinates, int>(new SourceCoordinates(line, 0), addresses[idx]), items[idx++].Data));
		return rv;
	}

	public static SourceCoordinates LocateOffset(SourceText text, int offset)
	{
		var test = new List<AddressedItem<int, int>>();
		test.Add(new AddressedItem<int, int>(offset, 0));
		List<AddressedItem<KeyValuePair<SourceCoordinates, int>, int>> results = TranslateRanges(text, test);
		// An offset the scan drops, such as one past the end of the text, yields
		// SourceCoordinates.Invalid.
		return results != null && results.Count > 0 ? results[0].Address.Key : SourceCoordinates.Invalid;
	}

	/// <summary>
	/// Each entity adds two markers, a start at gdi and an end at a, both carrying the same
	/// Segment. After translation, each marker writes its coordinates into that Segment's Start or
	/// End. An offset dropped by TranslateRanges leaves that side as the Segment constructor set
	/// it.
	/// </summary>
	public static Segment[] TranslateEntities(CompiledUnit unit, SourceText text, CodeWriter log)
	{
		var addresses = new List<AddressedItem<int, RangeMarker>>();
		var ranges = new List<Segment>();
		if (log != null)
			log.Write(LogLevel2.RangeMapping, string.Format("Translating {0} entity ranges...", unit.x.d.Count));
		foreach (var e in unit.x.d)
		{
			var range = new Segment(unit, e);
			addresses.Add(new AddressedItem<int, RangeMarker>(e.gdi, new RangeMarker { Entity = range, IsEnd = false }));
			addresses.Add(new AddressedItem<int, RangeMarker>(e.a, new RangeMarker { Entity = range, IsEnd = true }));
			ranges.Add(range);
		}
		foreach (var pos in TranslateRanges(text, addresses))
		{
			var range = pos.Data;
			if (range.IsEnd)
				range.Entity.End = pos.Address.Key;
			else
				range.Entity.Start = pos.Address.Key;
		}
		if (log != null)
		{
			foreach (var i in ranges)
				log.Write(LogLevel2.RangeMapping, string.Format("    ({0,6} .. {1,6}) => ({2}) | {3} (0x{4:x8})", i.Span.gdi, i.Span.a, i.Range.DisplayText, i.Source, i.Span.f));
		}
		return ranges.ToArray();
	}
}
