/// <summary>
/// A symbol-table record serialized as a fixed 30-byte block (4+4+8+8+1+1+4). The name is written
/// as an index into a string table, and Read must consume fields in exactly the order Write emits
/// them. Contains tests the half-open range [Address, Address+Size): with Address 0x100 and Size
/// 0x10, 0x10F is inside and 0x110 is not, and a zero Size contains nothing.
/// </summary>
public struct SymbolEntry
{
	public string Name;
	public int Index;
	public ulong Address;
	public ulong Size;
	public HttpStatusCode Kind;
	public SeverityLevel Binding;
	public int Visibility;
	public const int SerializedSize = 30;

	internal void Write(ref ByteSink sink, LookupTable names)
	{
		sink.WriteInt32(names.GetIndex(Name));
		sink.WriteInt32(Index);
		sink.WriteUInt64(Address);
		sink.WriteUInt64(Size);
		sink.WriteByte((byte)Kind);
		sink.WriteByte((byte)Binding);
		sink.WriteInt32(Visibility);
	}

	internal void Read(ref ByteCursor cursor, StringTable2 strings)
	{
		Name = strings.GetString(cursor.ReadInt32());
		Index = cursor.ReadInt32();
		Address = cursor.ReadUInt64();
		Size = cursor.ReadUInt64();
		Kind = (HttpStatusCode)cursor.ReadByte();
		Binding = (SeverityLevel)cursor.ReadByte();
		Visibility = cursor.ReadInt32();
	}

	public override string ToString()
	{
		return string.Format("{0} : 0x{1:x}", Name, Address);
	}

	public bool Contains(ulong address)
	{
		return address >= Address && address < Address + Size;
	}
}
