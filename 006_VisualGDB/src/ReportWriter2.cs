using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VisualGDB.Backend.AdvancedAnalysis;

/// <summary>
/// Writes the saved real-time watch report (read back by WatchReportReader): the signature, a
/// length-prefixed header with the tick rate and one entry per data source (its kind, name,
/// description and kind-specific parameters), then the records of each source, then the string
/// table that the records' texts point into.
/// </summary>
public sealed class ReportWriter2 : IDisposable
{
	public enum DataSourceTypes : uint
	{
		/// <summary>Time a resource (e.g. a function or mutex) was occupied.</summary>
		ResourceOccupancy = 1,
		/// <summary>Values of a scalar sampled over time.</summary>
		ScalarRealtimeData = 2,
		/// <summary>Timestamped event messages.</summary>
		RealtimeEvent = 3,
	}

	const string ReportFileSignature = "XXREALTIMEWATCHREPORT";
	const uint FormatVersion = 1;

	readonly string _FileName;
	readonly long _TicksPerSecond;
	readonly List<Entry> _Entries = new List<Entry>();

	public ReportWriter2(string fileName, long ticksPerSecond)
	{
		_FileName = fileName;
		_TicksPerSecond = ticksPerSecond;
	}

	/// <summary>
	/// Queues a data source for the report under a name and a description (the source's kind as
	/// the watch list shows it). Sources that are none of the three saved kinds carry no records
	/// the report can hold and are left out.
	/// </summary>
	public void Add(string name, IRealTimeWatchDataSource source, string description)
	{
		DataSourceTypes kind;
		if (source is IResourceOccupancyDataSource)
			kind = DataSourceTypes.ResourceOccupancy;
		else if (source is IScalarRealtimeDataSource)
			kind = DataSourceTypes.ScalarRealtimeData;
		else if (source is IRealtimeEventSource)
			kind = DataSourceTypes.RealtimeEvent;
		else
			return;

		_Entries.Add(new Entry { Kind = kind, Name = name ?? "", Description = description ?? "", Source = source });
	}

	/// <summary>
	/// Writes the report file with every queued source (replacing an existing file). The records
	/// are taken from each source as it holds them now.
	/// </summary>
	public void Flush()
	{
		var strings = new StringTableWriter();
		foreach (var e in _Entries)
		{
			e.Payload = BuildPayload(e.Source);
			e.Data = SerializeRecords(e.Source, strings);
		}

		// Everything after the size field: the fixed 24-byte part and the source entries.
		int entriesSize = _Entries.Sum(e => 32 + Encoding.UTF8.GetByteCount(e.Name) + Encoding.UTF8.GetByteCount(e.Description) + e.Payload.Length);
		uint headerBodySize = (uint)(4 + 24 + entriesSize);
		long dataStart = ReportFileSignature.Length + 1 + headerBodySize;

		long offset = dataStart;
		foreach (var e in _Entries)
		{
			e.DataOffset = offset;
			offset += e.Data.Length;
		}

		long stringTableOffset = offset;
		byte[] stringTable = strings.ToArray();

		using (var fs = new FileStream(_FileName, FileMode.Create, FileAccess.Write))
		{
			Write(fs, Encoding.ASCII.GetBytes(ReportFileSignature));
			fs.WriteByte(0);
			Write(fs, BitConverter.GetBytes(headerBodySize));

			Write(fs, BitConverter.GetBytes(FormatVersion));
			Write(fs, BitConverter.GetBytes(_Entries.Count));
			Write(fs, BitConverter.GetBytes((uint)stringTableOffset));
			Write(fs, BitConverter.GetBytes((uint)stringTable.Length));
			Write(fs, BitConverter.GetBytes(_TicksPerSecond));

			foreach (var e in _Entries)
			{
				var name = Encoding.UTF8.GetBytes(e.Name);
				var description = Encoding.UTF8.GetBytes(e.Description);
				Write(fs, BitConverter.GetBytes((uint)e.Kind));
				Write(fs, BitConverter.GetBytes((uint)name.Length));
				Write(fs, BitConverter.GetBytes((uint)description.Length));
				Write(fs, BitConverter.GetBytes((uint)e.Payload.Length));
				Write(fs, BitConverter.GetBytes(e.DataOffset));
				Write(fs, BitConverter.GetBytes((long)e.Data.Length));
				Write(fs, name);
				Write(fs, description);
				Write(fs, e.Payload);
			}

			if (fs.Position != dataStart)
				throw new Exception("Mismatching header size while trying to save real-time data");

			foreach (var e in _Entries)
				Write(fs, e.Data);
			Write(fs, stringTable);
		}
	}

	/// <summary>The queued sources are dropped; the file is only written by Flush.</summary>
	public void Dispose()
	{
		_Entries.Clear();
	}

	static void Write(Stream s, byte[] data) => s.Write(data, 0, data.Length);

	/// <summary>
	/// The kind-specific parameters: the time bounds, then for occupancy its three brushes, for a
	/// scalar its value range, display style and brush.
	/// </summary>
	static byte[] BuildPayload(IRealTimeWatchDataSource source)
	{
		var data = new List<byte>();
		data.AddRange(BitConverter.GetBytes(source.Bounds.Minimum));
		data.AddRange(BitConverter.GetBytes(source.Bounds.Maximum));

		if (source is IResourceOccupancyDataSource os)
		{
			data.AddRange(os.NormalBrush.ToBytes());
			data.AddRange(os.MergedBrush.ToBytes());
			data.AddRange(os.TextBrush.ToBytes());
		}
		else if (source is IScalarRealtimeDataSource ss)
		{
			data.AddRange(BitConverter.GetBytes(ss.MinimumValue));
			data.AddRange(BitConverter.GetBytes(ss.MaximumValue));
			data.Add((byte)ss.DisplayStyle);
			data.AddRange(ss.NormalBrush.ToBytes());
		}
		return data.ToArray();
	}

	/// <summary>
	/// The source's records from its first time on, in the fixed-size form the reader decodes:
	/// occupancy 20 bytes (start, length, tag), scalar 20 bytes (time, value, message), event 12
	/// bytes (time, message); texts are string table offsets, 0 for none.
	/// </summary>
	static byte[] SerializeRecords(IRealTimeWatchDataSource source, StringTableWriter strings)
	{
		ulong start = source.Bounds.Minimum;
		ulong size = ulong.MaxValue - start;
		using (var ms = new MemoryStream())
		{
			if (source is IResourceOccupancyDataSource os)
			{
				foreach (var rec in os.GetRecords(start, size) ?? Enumerable.Empty<ResourceOccupancyRecord>())
				{
					Write(ms, BitConverter.GetBytes(rec.Start));
					Write(ms, BitConverter.GetBytes(rec.Length));
					Write(ms, BitConverter.GetBytes(strings.MapString(rec.Tag)));
				}
			}
			else if (source is IScalarRealtimeDataSource ss)
			{
				foreach (var rec in ss.GetRecords(start, size) ?? Enumerable.Empty<ScalarRealtimeRecord>())
				{
					Write(ms, BitConverter.GetBytes(rec.Timestamp));
					Write(ms, BitConverter.GetBytes(rec.Value));
					Write(ms, BitConverter.GetBytes(strings.MapString(rec.OptionalValueMessage)));
				}
			}
			else if (source is IRealtimeEventSource es)
			{
				foreach (var rec in es.GetRecords(start, size) ?? Enumerable.Empty<RealtimeEventRecord>())
				{
					Write(ms, BitConverter.GetBytes(rec.Timestamp));
					Write(ms, BitConverter.GetBytes(strings.MapString(rec.Message)));
				}
			}
			return ms.ToArray();
		}
	}

	sealed class Entry
	{
		public DataSourceTypes Kind;
		public string Name, Description;
		public IRealTimeWatchDataSource Source;
		public byte[] Payload, Data;
		public long DataOffset;
	}

	/// <summary>
	/// Zero-terminated UTF-8 strings, each stored once; a string's index is its byte offset. The
	/// leading zero byte keeps offset 0 free to mean no text.
	/// </summary>
	sealed class StringTableWriter
	{
		readonly List<byte> _Data = new List<byte> { 0 };
		readonly Dictionary<string, uint> _Offsets = new Dictionary<string, uint>();

		public uint MapString(string text)
		{
			if (string.IsNullOrEmpty(text))
				return 0;
			if (_Offsets.TryGetValue(text, out uint offset))
				return offset;
			_Offsets[text] = offset = (uint)_Data.Count;
			_Data.AddRange(Encoding.UTF8.GetBytes(text));
			_Data.Add(0);
			return offset;
		}

		public byte[] ToArray() => _Data.ToArray();
	}
}
