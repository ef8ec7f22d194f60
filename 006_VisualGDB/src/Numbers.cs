/*
 * Turns a byte stream into typed report records, one record per ReadRecord call, from data added
 * with AppendData. Each record starts with a type byte. ReadRecord then reads a body of fixed size
 * or with a length prefix, all inside one TransactionalBitReader transaction. The read position is
 * committed only once the whole record has been read, so a partial record returns null, leaves the
 * position unchanged, and can be retried after more data arrives. Many record kinds carry a signed
 * 32-bit time delta that is added to a shared running timestamp. Records must therefore be read in
 * order, and Reset clears both the timestamp and the buffered data.
 */
using System;
using System.Linq;
using System.Text;

public partial class Numbers {
	/// <summary>
	/// Values of the leading type byte. A Terminator byte is consumed and yields null, which is the
	/// same result as incomplete data.
	/// </summary>
	enum RecordType { Terminator = 1, ClockSync = 2, Counter = 3, Position = 4, Event = 5, Text = 6, FlaggedA = 7, FlaggedB = 8, SignedValue = 9, TimestampedValue = 10, DoubleValue = 11, LongText = 12, Annotation = 13, Compact = 14 }
	/// <summary>
	/// First header byte of an Annotation record. Signed and Unsigned select a 4-byte value; Fixed2
	/// selects an 8-byte double printed with two decimals.
	/// </summary>
	enum ValueFormat { Signed = 0, Unsigned = 1, Fixed2 = 2 }

	/// <summary>
	/// Running timestamp that every delta-carrying record adds to, so each record's time depends on
	/// all earlier ones.
	/// </summary>
	ulong timestamp;
	/// <summary>
	/// Keeps unconsumed bytes between calls, so one record may span several AppendData calls.
	/// </summary>
	TransactionalBitReader decoder = new TransactionalBitReader();

	public abstract partial class ReportRecord {
		/// <summary>
		/// Timestamp is the running timestamp after this record's delta is applied; Value and
		/// Sequence come straight from the body.
		/// </summary>
		public class ClockSyncRecord : ReportRecord {
			public ulong Value;
			public ulong Timestamp;
			public ulong Sequence;
		}
		public class PositionRecord : ReportRecord {
			public int X;
			public int Y;
			public int Z;
		}
		public class CounterRecord : ReportRecord {
			public ulong Count;
		}
		public class TextRecord : ReportRecord {
			public uint Code;
			public string Text;
		}
		public class TimedEventRecord : ReportRecord {
			public uint Sequence;
			public ulong Value;
		}
		/// <summary>
		/// Timestamp holds the running timestamp after the record's own delta has been added.
		/// </summary>
		public abstract class TimestampedRecord : ReportRecord {
			public ulong Timestamp;
			public uint Sequence;
		}
		public class FlaggedRecord : TimestampedRecord {
			public uint Flags;
			public uint Extra;
			public bool IsEnabled;
		}
		public class StringRecord : TimestampedRecord {
			public string Text;
		}
		public class IntegerRecord : TimestampedRecord {
			public int Number;
		}
		/// <summary>
		/// Lets a caller read the value as a double or as text whatever its stored type.
		/// </summary>
		public abstract class NumericRecord : TimestampedRecord {
			public abstract double NumericValue2 { get; }
			public abstract string TextValue { get; }
		}
		public class SignedCountRecord : NumericRecord {
			public int IntValue;
			public override double NumericValue2 { get { return IntValue; } }
			public override string TextValue { get { return IntValue.ToString(); } }
		}
		public class DoubleRecord : NumericRecord {
			public double DoubleValue;
			public override double NumericValue2 { get { return DoubleValue; } }
			public override string TextValue { get { return DoubleValue.ToString(); } }
		}
	}

	/// <summary>
	/// Runs outside any transaction, because ReadRecord always ends its transaction in its finally
	/// block.
	/// </summary>
	public void AppendData(byte[] Bytes, int index, int length) {
		decoder.Append(Bytes, index, length);
	}

	/// <summary>
	/// Returns null when the buffer holds too little data or the record is a Terminator; throws on
	/// an unknown type byte.
	/// </summary>
	public ReportRecord ReadRecord() {
		byte bType;
		ReportRecord res;
		// Passed to EndTransaction. It stays false on every early return or exception, so the type
		// byte and any partial body are put back.
		bool callbackTransaction = false;
		try {
			decoder.BeginTransaction();
			if (!decoder.TryReadByte(out bType)) return null;
			RecordType recordType = (RecordType)bType;
			switch(recordType) {
			case RecordType.Terminator: {
				callbackTransaction = true;
				return null;
			}
			case RecordType.ClockSync: {
				// The 15-byte body has 3 skipped bytes, then the delta at 3, value at 7 and
				// sequence at 11.
				int offset = 3;
				byte[] Bytes = decoder.ReadBytes(offset + 12);
				if(Bytes==null) return null;
				uint value = BitConverter.ToUInt32(Bytes, offset + 4);
				int timeDelta = BitConverter.ToInt32(Bytes, offset);
				uint sequence = BitConverter.ToUInt32(Bytes, offset + 8);
				// Adds the magnitude of a negative delta by subtracting it: a timestamp of 100
				// with a delta of -30 gives 70.
				if(timeDelta < 0) timestamp -= (uint)(-timeDelta); else timestamp += (uint)timeDelta;
				callbackTransaction = true;
				res = new ReportRecord.ClockSyncRecord() {
					Timestamp = timestamp,
					Sequence = sequence,
					Value = value
				};
				break;
			}
			case RecordType.Counter: {
				byte[] Bytes = decoder.ReadBytes(7);
				if(Bytes==null) return null;
				callbackTransaction = true;
				// Pads the 7-byte little-endian count with a zero high byte so ToUInt64 can read 8
				// bytes; 01 00 00 00 00 00 00 gives 1.
				res = new ReportRecord.CounterRecord { Count = BitConverter.ToUInt64((Bytes.Concat(new byte[1])).ToArray(), 0) };
				break;
			}
			case RecordType.Position: {
				byte[] Bytes = decoder.ReadBytes(11);
				if(Bytes==null) return null;
				callbackTransaction = true;
				// X is the 24 bits in bytes 0-2, masked so it is never negative; Y is bytes 3-6
				// and Z is bytes 7-10.
				res = new ReportRecord.PositionRecord {
					X = BitConverter.ToInt32(Bytes, 0) & 0xffffff,
					Y = BitConverter.ToInt32(Bytes, 3),
					Z = BitConverter.ToInt32(Bytes, 7)
				};
				break;
			}
			case RecordType.Text: {
				byte[] Bytes = decoder.ReadBytes(7);
				if(Bytes==null) return null;
				// The 7-byte header holds the text length as a 16-bit value at 0 and the code at
				// 3.
				uint code = BitConverter.ToUInt32(Bytes, 3);
				ushort Payload = BitConverter.ToUInt16(Bytes, 0);
				Bytes = decoder.ReadBytes(Payload);
				// If the text is not fully buffered, the header is rolled back too, and the next
				// call rereads the whole record.
				if(Bytes==null) return null;
				callbackTransaction = true;
				res = new ReportRecord.TextRecord { Code = code, Text = Encoding.UTF8.GetString(Bytes) };
				break;
			}
			case RecordType.Event: {
				byte[] Bytes = decoder.ReadBytes(8);
				if(Bytes==null) return null;

				int timeDelta = BitConverter.ToInt32(Bytes, 0);
				// Value is set to the updated running timestamp; the sequence comes from bytes
				// 4-7.
				if(timeDelta < 0) timestamp -= (uint)(-timeDelta); else timestamp += (uint)timeDelta;
				callbackTransaction = true;
				res = new ReportRecord.TimedEventRecord { Sequence = BitConverter.ToUInt32(Bytes, 4), Value = timestamp };
				break;
			}
			case RecordType.FlaggedA: case RecordType.FlaggedB: {
				// The 15-byte body holds Extra as the low 24 bits of bytes 0-2, then the delta at
				// 3, sequence at 7 and flags at 11; only the type byte separates FlaggedA from
				// FlaggedB.
				byte[] Bytes = decoder.ReadBytes(15);
				if(Bytes==null) return null;
				callbackTransaction = true;
				res = new ReportRecord.FlaggedRecord() {
					IsEnabled = recordType == RecordType.FlaggedA,
					Timestamp = ApplyTimestampDelta(Bytes, 3),
					Sequence = BitConverter.ToUInt32(Bytes, 7),
					Flags = BitConverter.ToUInt32(Bytes, 11),
					Extra = BitConverter.ToUInt32(Bytes, 0) & 0xFFFFFF
				};
				break;
			}
			case RecordType.TimestampedValue: {
				// Uses the same 15-byte layout as SignedValue: 3 skipped bytes, then delta,
				// sequence and a 32-bit value.
				int offset = 3;
				byte[] Bytes = decoder.ReadBytes(offset + 12);
				if(Bytes == null) return null;
				callbackTransaction = true;
				res = new ReportRecord.NumericValue() {
					Timestamp = ApplyTimestampDelta(Bytes, offset),
					Sequence = BitConverter.ToUInt32(Bytes, offset + 4),
					Value = BitConverter.ToUInt32(Bytes, offset + 8)
				};
				break;
			}
			case RecordType.SignedValue: {
				int offset = 3;
				byte[] Bytes = decoder.ReadBytes(offset + 12);
				if(Bytes == null) return null;
				callbackTransaction = true;
				res = new ReportRecord.SignedCountRecord() {
					Timestamp = ApplyTimestampDelta(Bytes, offset),
					Sequence = BitConverter.ToUInt32(Bytes, offset + 4),
					IntValue = BitConverter.ToInt32(Bytes, offset + 8)
				};
				break;
			}
			case RecordType.DoubleValue: {
				int offset = 3;
				// Uses 19 bytes because the value at offset 11 is an 8-byte double.
				byte[] Bytes = decoder.ReadBytes(offset + 16);
				if(Bytes == null) return null;
				callbackTransaction = true;
				res = new ReportRecord.DoubleRecord() {
					Timestamp = ApplyTimestampDelta(Bytes, offset),
					Sequence = BitConverter.ToUInt32(Bytes, offset + 4),
					DoubleValue = BitConverter.ToDouble(Bytes, offset + 8)
				};
				break;
			}
			case RecordType.LongText: {
				byte[] Bytes = decoder.ReadBytes(3);
				if(Bytes==null) return null;
				// Reads the 3-byte length as an int by padding a zero byte. Bytes 05 00 00 give 5,
				// and the next read takes 13 bytes: delta, sequence, then 5 bytes of UTF-8 text.
				int bytesCount = BitConverter.ToInt32((Bytes.Concat(new byte[1])).ToArray(), 0);
				Bytes = decoder.ReadBytes(bytesCount+4+4);
				if(Bytes==null) return null;
				callbackTransaction = true;
				res = new ReportRecord.StringRecord() {
					Timestamp = ApplyTimestampDelta(Bytes, 0),
					Sequence = BitConverter.ToUInt32(Bytes, 4),
					Text = Encoding.UTF8.GetString(Bytes, 8, Bytes.Length-8)
				};
				break;
			}
			case RecordType.Annotation: {
				byte[] Bytes = decoder.ReadBytes(3);
				if(Bytes == null) return null;
				// Only the first header byte is used; the other two are skipped.
				ValueFormat eventType = (ValueFormat)Bytes[0];
				// An invalid format throws before the commit flag is set, so the finally block
				// rolls the record back.
				var EventPayloadLength=eventType == ValueFormat.Signed || eventType == ValueFormat.Unsigned ? 4 
					: eventType == ValueFormat.Fixed2 ? 8
					: throw new Exception("Invalid real-time event type: "+eventType); 
				Bytes = decoder.ReadBytes(EventPayloadLength+8);
				if(Bytes==null) return null;
				callbackTransaction = true;
				string value_str;
				switch(eventType) {
					case ValueFormat.Unsigned: value_str=(BitConverter.ToUInt32(Bytes, 8)).ToString(); break;
					case ValueFormat.Signed:  value_str=(BitConverter.ToInt32(Bytes, 8)).ToString(); break;
					// The 8-byte value follows the delta and the sequence; 3.14159 becomes "3.14"
					// using the current culture's separator.
					case ValueFormat.Fixed2:  value_str=string.Format("{0:f2}", BitConverter.ToDouble(Bytes, 8)); break;
					default: throw new Exception("Invalid real-time event type: "+eventType);
				}
				res = new ReportRecord.StringRecord() {
					Timestamp = ApplyTimestampDelta(Bytes, 0),
					Sequence = BitConverter.ToUInt32(Bytes, 4),
					Text = value_str
				};
				break;
			}
			case RecordType.Compact: {
				// Only the int at offset 3 is used; the running timestamp is not touched.
				byte[] Bytes = decoder.ReadBytes(7);
				if(Bytes==null) return null;
				callbackTransaction = true;
				res=(new ReportRecord.IntegerRecord() { Number = BitConverter.ToInt32(Bytes, 3) }); break;
			}
			default: throw new Exception("Unsupported real-time report record type " + bType);
			}
			return res;
		}
		finally { decoder.EndTransaction(callbackTransaction); }
	}
	/// <summary>
	/// Changes the shared timestamp, so it must be called exactly once for each record that carries
	/// a delta.
	/// </summary>
	ulong ApplyTimestampDelta(byte[] Bytes, int offset) {
		int timeDelta = BitConverter.ToInt32(Bytes, offset);
		if(timeDelta < 0) timestamp -= (uint)(-timeDelta); else timestamp += (uint)timeDelta;
		return timestamp;
	}
	/// <summary>
	/// Drops all buffered bytes and any transaction state along with the timestamp.
	/// </summary>
	public void Reset() {
		timestamp = 0;
		decoder = new TransactionalBitReader();
	}
}
