using System;
using System.Collections.Generic;

/// <summary>
/// Splits the byte stream a sampling profiler receives from the target into sample records. A
/// record is a run of frames, each a 1 byte followed by the 64-bit address and size, ended by a
/// 2 byte followed by the 64-bit timestamp, duration, process ID and flags (little-endian).
/// Records may span the chunks the bytes arrive in; the incomplete tail is kept for the next
/// chunk.
/// </summary>
internal class RawSampleDecoder
{
	const byte FrameTag = 1, EndTag = 2;
	const int FrameSize = 1 + 16, EndSize = 1 + 32;

	readonly List<byte> _Pending = new List<byte>();
	int _Position;
	readonly List<SamplingProfiler.SampleRecord.FrameRecord> _Frames = new List<SamplingProfiler.SampleRecord.FrameRecord>();

	public void ProcessIncomingChunk(byte[] buffer, int offset, int count)
	{
		// Bytes already decoded are dropped before new ones are appended.
		if (_Position > 0)
		{
			_Pending.RemoveRange(0, _Position);
			_Position = 0;
		}
		for (int i = 0; i < count; i++)
			_Pending.Add(buffer[offset + i]);
	}

	ulong ReadUInt64(int position)
	{
		ulong value = 0;
		for (int i = 7; i >= 0; i--)
			value = (value << 8) | _Pending[position + i];
		return value;
	}

	/// <summary>
	/// Returns the next complete record; false when the bytes received so far end inside one.
	/// An unknown tag byte means the stream is corrupt.
	/// </summary>
	public bool TryGetNextRecord(out SamplingProfiler.SampleRecord record)
	{
		record = default(SamplingProfiler.SampleRecord);
		while (_Position < _Pending.Count)
		{
			byte tag = _Pending[_Position];
			if (tag == FrameTag)
			{
				if (_Pending.Count - _Position < FrameSize)
					return false;
				_Frames.Add(new SamplingProfiler.SampleRecord.FrameRecord { Address = ReadUInt64(_Position + 1), Size = ReadUInt64(_Position + 9) });
				_Position += FrameSize;
			}
			else if (tag == EndTag)
			{
				if (_Pending.Count - _Position < EndSize)
					return false;
				record.Timestamp = ReadUInt64(_Position + 1);
				record.Duration = ReadUInt64(_Position + 9);
				record.ProcessId = ReadUInt64(_Position + 17);
				record.Flags = ReadUInt64(_Position + 25);
				record.Frames = _Frames.ToArray();
				_Frames.Clear();
				_Position += EndSize;
				return true;
			}
			else
				throw new Exception(string.Format("Unexpected sample record tag 0x{0:x2}", tag));
		}
		return false;
	}
}
