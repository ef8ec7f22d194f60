/*
 * Buffers appended bytes and reads them through a transaction cursor. BeginTransaction copies the
 * committed position into the cursor, and every read moves only the cursor. EndTransaction(true)
 * commits the cursor, while EndTransaction(false) discards it. A read that lacks data returns
 * false or null rather than throwing, so callers can roll back and retry after Append. Several
 * variable-length integer readers use low bits of the first byte to choose the form: a 1-byte,
 * 2-byte or 4-byte form rereads that first byte as the low byte of the value, and a 5-byte form
 * puts the value in the four bytes after it.
 */
using System;


public class TransactionalBitReader {
	/// <summary>
	/// Committed read position in buffer; bytes before it have been consumed for good.
	/// </summary>
	int pos;
	public void Append(byte[] Bytes, int index, int length) {
		if(transactionPosition != -1) throw new Exception("Cannot append data while a transaction is active");
		// Keeps only the uncommitted tail and appends the new data after it. A 10-byte buffer with
		// pos 6 plus 4 new bytes becomes 8 bytes with pos 0.
		var newStra = new byte[buffer.Length - pos + length];
		Array.Copy(buffer, pos, newStra, 0, buffer.Length - pos);
		Array.Copy(Bytes, index, newStra, buffer.Length - pos, length);
		buffer = newStra;
		pos = 0;
	}
	/// <summary>
	/// Does not check for an open transaction; calling it again just resets the cursor to the
	/// committed position.
	/// </summary>
	public void BeginTransaction() { transactionPosition = this.pos; }
	public void EndTransaction(bool save) {
		if(transactionPosition == -1) throw new Exception("Transaction not active");
		// Committing copies the cursor to pos; without save the cursor is dropped and nothing read
		// counts.
		if(save) pos = transactionPosition;
		transactionPosition = -1;
	}
	public bool TryReadByte(out byte b) {
		if(transactionPosition == -1) throw new Exception("Transaction not active");
		b = 0;
		if(transactionPosition >= buffer.Length) return false;
		b = buffer[transactionPosition++];
		return true;
	}
	public byte[] ReadBytes(int count) {
		if(transactionPosition == -1) throw new Exception("Transaction not active");
		// Returns null without moving the cursor, so a short read leaves the transaction
		// unchanged.
		if(transactionPosition + count > buffer.Length) return null;
		byte[] result = new byte[count];
		for(int i = 0; i < count; i++) result[i] = buffer[transactionPosition++];
		return result;
	}
	/// <summary>
	/// With stepBack the byte already consumed becomes the low byte of the little-endian value; the
	/// result is sign-extended.
	/// </summary>
	bool Get16Bit(bool stepBack, out int res) {
		int pos0 = this.transactionPosition;
		if(pos0 == -1) throw new Exception("Transaction not active");
		if(stepBack) pos0--;
		// Stepping back from position 0 would read before the buffer.
		if(pos0 == -1) throw new Exception("Unexpected step back flag");
		res = 0;
		if(pos0 + 2 > buffer.Length) return false;
		res = BitConverter.ToInt16(buffer, pos0);
		this.transactionPosition = pos0 + 2;
		return true;
	}
	bool Get16BitUnsigned(bool stepBack, out uint res) {
		int pos0 = this.transactionPosition;
		if(pos0 == -1) throw new Exception("Transaction not active");
		if(stepBack) pos0--;
		if(pos0 == -1) throw new Exception("Unexpected step back flag");
		res = 0;
		if(pos0 + 2 > buffer.Length) return false;
		res = BitConverter.ToUInt16(buffer, pos0);
		this.transactionPosition = pos0 + 2;
		return true;
	}
	bool Get32Bit(bool stepBack, out int res) {
		int pos0 = this.transactionPosition;
		if(pos0 == -1) throw new Exception("Transaction not active");
		if(stepBack) pos0--;
		if(pos0 == -1) throw new Exception("Unexpected step back flag");
		res = 0;
		if(pos0 + 4 > buffer.Length) return false;
		res = BitConverter.ToInt32(buffer, pos0);
		this.transactionPosition = pos0 + 4;
		return true;
	}
	public bool TryReadInt32(out int res) {
		return Get32Bit(false, out res);
	}
	public bool TryReadUInt32(out uint res) {
		return Get32BitUnsigned(false, out res);
	}
	bool Get32BitUnsigned(bool stepBack, out uint res) {
		int pos0 = this.transactionPosition;
		if(pos0 == -1) throw new Exception("Transaction not active");
		if(stepBack) pos0--;
		if(pos0 == -1) throw new Exception("Unexpected step back flag");
		res = 0;
		if(pos0 + 4 > buffer.Length) return false;
		res = BitConverter.ToUInt32(buffer, pos0);
		this.transactionPosition = pos0 + 4;
		return true;
	}
	/// <summary>
	/// Sign-extends the low signedBitLength bits of n. Normalize(0x3F, 6) gives -1, and
	/// Normalize(0x1F, 6) gives 31.
	/// </summary>
	static int Normalize(int n, int signedBitLength) {
		int last_bit = (n >> (signedBitLength - 1)) & 1;
		int first_bits = ((~(last_bit - 1)) << signedBitLength);
		return first_bits | n;
	}
	/// <summary>
	/// If bit 0 is clear, bits 2-7 hold a 6-bit signed value and bit 1 holds the flag; byte 0x0A
	/// gives 2 with the flag set. Bits 2-3 equal to 01 select a 12-bit value in 2 bytes and 10
	/// selects a 28-bit value in 4, with value bits from bit 4. Otherwise the header's bit 1 is the
	/// flag and four more bytes hold the value.
	/// </summary>
	public bool TryReadPackedValue(out int res, out bool cond2) {
		res = 0; cond2 = false;
		byte b;
		if(!TryReadByte(out b)) return false;
		if((b & 0x01) == 0) {
			res =Normalize((b >> 2),6);
			cond2 = (b & 0x02) != 0;
			return true;
		}
		int res0;
		if(((b >> 2) & 0x03) == 0x01) {
			if(!Get16Bit(true, out res0)) return false;
			res = Normalize( (res0 >> 4),12);
			cond2 = (res0 & 0x02) != 0;
			return true;
		}
		if(((b >> 2) & 0x03) == 0x02) {
			if(!Get32Bit(true, out res0)) return false;
			res = Normalize( (res0 >> 4),28);
			cond2 = (res0 & 0x02) != 0;
			return true;
		}
		if(!Get32Bit(false, out res)) return false;
		cond2 =(b & 0x02) != 0;
		return true;
	}
	/// <summary>
	/// If bit 0 is clear, one byte holds a 7-bit signed value (0xFE gives -1). Low bits 01 select
	/// 14 bits in 2 bytes; any other pattern gives 30 bits in 4 bytes.
	/// </summary>
	public bool TryReadSmallValue(out int res) {
		res = 0;
		byte b;
		if(!TryReadByte(out b)) return false;
		if((b & 0x01) == 0) {
			res = Normalize(b >> 1,7);
			return true;
		}
		int res0;
		if((b & 0x03) == 0x01) {
			if(!Get16Bit(true, out res0)) return false;
			res =Normalize(( res0 >> 2),14);
			return true;
		}
		if(!Get32Bit(true, out res0)) return false;
		res = Normalize( (res0 >> 2),30);
		return true;
	}
	public bool TryReadZigZagValue(out int res) {
		res = 0;
		byte b;
		if(!TryReadByte(out b)) return false;
		int res0;
		if((b & 0x01) == 0) {
			if(!Get16Bit(true, out res0)) return false;
			res0 = res0 >> 1;
		}
		else if((b & 0x03) == 0x01) {
			if(!Get32Bit(true, out res0)) return false;
			res0 = res0 >> 2;
		}
		else
			if(!Get32Bit(false, out res0)) return false;
		int sign1 = (res0 >> 31) & 0x01;
		// Keeps the high 16 bits, moves bits 0-14 up one place, and puts bit 15 XOR the sign bit
		// into bit 0; res0 = 1 gives 2.
		res = (int)((long)(ulong)(uint)(res0 & 0xffff0000) | (long)(ulong)((uint)(res0 & 0x8000) >> 15 ^ sign1) | (long)(ulong)(uint)((res0 & 0x7fff) << 1));
		return true;
	}
	/// <summary>
	/// The flag is bit 1 in the 2-byte form and bit 2 in the 4-byte form, with the value shifted
	/// arithmetically above it. In the 5-byte form the flag is header bit 7.
	/// </summary>
	public bool TryReadFlaggedValue(out int res, out bool cond1) {
		res = 0; cond1 = false;
		byte b;
		if(!TryReadByte(out b)) return false;
		int res0;
		if((b & 0x01) == 0) {
			if(!Get16Bit(true, out res0)) return false;
			cond1 = (res0 & 0x02) != 0;
			res = res0 >> 2;
		}
		else if((b & 0x03) == 0x01) {
			if(!Get32Bit(true, out res0)) return false;
			cond1 = (res0 & 0x04) != 0;
			res = res0 >> 3;
		}
		else {
			cond1 = (b & 0x80) != 0;
			if(!Get32Bit(false, out res0)) return false;
			res = res0;
		}
		return true;
	}
	/// <summary>
	/// Same three forms as TryReadFlaggedValue but unsigned, with two flags sitting just below the
	/// value bits or in header bits 6 and 7.
	/// </summary>
	public bool TryReadFlaggedUInt(out uint res, out bool cond1, out bool cond2) {
		res = 0; cond1 = cond2 = false;
		byte b;
		if(!TryReadByte(out b)) return false;
		uint res0;
		if((b & 0x01) == 0) {
			if(!Get16BitUnsigned(true, out res0)) return false;
			res = res0 >> 3;
			cond1 = (res0 & 0x02) != 0;
			cond2 = (res0 & 0x04) != 0;

		}
		else if((b & 0x03) == 0x01) {
			if(!Get32BitUnsigned(true, out res0)) return false;
			res = res0 >> 4;
			cond1 = (res0 & 0x04) != 0;
			cond2 = (res0 & 0x08) != 0;
		}
		else {
			cond1 = (b & 0x40) != 0;
			cond2 = (b & 0x80) != 0;
			if(!Get32BitUnsigned(false, out res0)) return false;
			res = res0;
		}
		return true;
	}
	public bool TryReadUIntWithFlag(out uint res, out bool cond2) {
		res = 0; cond2 = false;
		byte b;
		if(!TryReadByte(out b)) return false;
		uint res0;
		if((b & 0x01) == 0) {
			if(!Get16BitUnsigned(true, out res0)) return false;
			cond2 = (res0 & 0x02) != 0;
			res = res0 >> 2;
		}
		else if((b & 0x03) == 0x01) {
			if(!Get32BitUnsigned(true, out res0)) return false;
			cond2 = (res0 & 0x04) != 0;
			res = res0 >> 3;
		}
		else {
			cond2 = (b & 0x40) != 0;
			if(!Get32BitUnsigned(false, out res0)) return false;
			res = res0;
		}
		return true;
	}
	/// <summary>
	/// Byte 0x10 followed by 0x00 uses the 2-byte form and gives 0x0010 &gt;&gt; 1 = 8.
	/// </summary>
	public bool TryReadUnsigned(out uint res) {
		res = 0;
		byte b;
		if(!TryReadByte(out b)) return false;
		uint res0;
		if((b & 0x01) == 0) {
			if(!Get16BitUnsigned(true, out res0)) return false;
			res = res0 >> 1;
		}
		else if((b & 0x03) == 0x01) {
			if(!Get32BitUnsigned(true, out res0)) return false;
			res = res0 >> 2;
		}
		else {
			if(!Get32BitUnsigned(false, out res0)) return false;
			res = res0;
		}
		return true;
	}
	/// <summary>
	/// 0xFF is followed by two signed 16-bit values and 0xFE by two single bytes; any other byte
	/// holds both values as nibbles, so 0x3A gives 3 and 10.
	/// </summary>
	public bool TryReadPair(out int res1, out int res2) {
		res1 = res2 = 0;
		byte b;
		if(!TryReadByte(out b)) return false;
		if(b == 0xff) {
			if(!Get16Bit(false, out res1)) return false;
			if(!Get16Bit(false, out res2)) return false;
			return true;
		}
		if(b == 0xfe) {
			if(!TryReadByte(out b)) return false;
			res1 = b & 0xff;
			if(!TryReadByte(out b)) return false;
			res2 = b & 0xff;
			return true;
		}
		res1 = (b >> 4) & 0x0f;
		res2 = b & 0x0f;
		return true;
	}
	byte[] buffer = new byte[0];
	/// <summary>
	/// -1 means no transaction is open; every read method throws in that state.
	/// </summary>
	int transactionPosition = -1;
}
