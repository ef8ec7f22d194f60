using System.Collections.Generic;
using System.Linq;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDBExtensibility.LiveWatch;

/// <summary>
/// Writes a tracepoint's capture schema (its tree of TraceItemNode) into a trace file record and
/// reads it back. Per node: whether it has a value; the value's name, unique ID and type name (as
/// string-table indices, -1 for none), its change flags, where it lies in its parent (offset,
/// bitfield, fixed run, counted run behind a pointer or pointee), how it is stored (scalar or raw
/// block and its size) and the ID of the view that shows it; then the node's original index, its
/// register and its children.
/// </summary>
internal static class SchemaSerializer
{
	enum LocationKind { None, Offset, Bitfield, FixedRun, CountedRun, Pointee }
	enum StorageKind { None, Scalar, Block }

	public static void Write(BinaryDataWriter wr, IIndexLookup lookup, TraceItemNode[] schema)
	{
		wr.WriteInt32(schema?.Length ?? 0);
		foreach (var node in schema ?? new TraceItemNode[0])
		{
			var value = node.Value;
			wr.WriteByte((byte)(value != null ? 1 : 0));
			if (value != null)
			{
				WriteString(wr, lookup, value.Name);
				WriteString(wr, lookup, value.UniqueID);
				WriteString(wr, lookup, value.TypeName);
				wr.WriteInt32((int)value.Source);
				WriteLocation(wr, value.Value);
				WriteStorage(wr, value.Owner);
				WriteString(wr, lookup, value.ValueView?.ID);
			}
			wr.WriteInt32(node.OriginalIndex);
			wr.WriteInt32(node.Register);
			Write(wr, lookup, node.Children);
		}
	}

	/// <summary>
	/// Reads a schema Write wrote. The views are taken from values by the IDs stored; a view no
	/// longer known leaves the value without one.
	/// </summary>
	public static TraceItemNode[] Read(ref ArchiveSource source, ValueProvider values, IStringLookup strings)
	{
		int count = source.ReadInt();
		var result = new TraceItemNode[count];
		for (int i = 0; i < count; i++)
		{
			StoredValueInfo value = null;
			if (source.ReadByte() != 0)
			{
				string name = ReadString(ref source, strings);
				string uniqueID = ReadString(ref source, strings);
				string typeName = ReadString(ref source, strings);
				var flags = (ChangeFlags)source.ReadInt();
				var location = ReadLocation(ref source);
				var storage = ReadStorage(ref source);
				string viewID = ReadString(ref source, strings);
				value = new StoredValueInfo(name, uniqueID, typeName, flags, location, storage, FindView(values, viewID, storage));
			}
			int originalIndex = source.ReadInt();
			int register = source.ReadInt();
			var children = Read(ref source, values, strings);
			result[i] = new TraceItemNode(value, children, originalIndex, register);
		}
		return result;
	}

	static void WriteString(BinaryDataWriter wr, IIndexLookup lookup, string text)
	{
		wr.WriteInt32(text == null ? -1 : lookup.IndexOf(text));
	}

	static string ReadString(ref ArchiveSource source, IStringLookup strings)
	{
		int index = source.ReadInt();
		return index < 0 ? null : strings.LookupName(index);
	}

	static void WriteLocation(BinaryDataWriter wr, ValueLocation location)
	{
		switch (location)
		{
			case ValueLocation.MemberAtOffset member:
				wr.WriteByte((byte)LocationKind.Offset);
				wr.WriteInt32(member.Offset);
				break;
			case ValueLocation.Bitfield bitfield:
				wr.WriteByte((byte)LocationKind.Bitfield);
				wr.WriteInt32(bitfield.Offset);
				wr.WriteInt32(bitfield.Info.BitOffset);
				wr.WriteInt32(bitfield.Info.BitSize);
				wr.WriteInt32(bitfield.Info.StorageSize);
				break;
			case ValueLocation.FixedRun run:
				wr.WriteByte((byte)LocationKind.FixedRun);
				wr.WriteInt32(run.Stride);
				wr.WriteInt32(run.Count);
				break;
			case ValueLocation.CountedRun counted:
				wr.WriteByte((byte)LocationKind.CountedRun);
				wr.WriteInt32(counted.Stride);
				wr.WriteInt32(counted.CountRegister);
				wr.WriteInt32(counted.Multiplier);
				wr.WriteInt32(counted.MaxCount);
				break;
			case ValueLocation.Pointee _:
				wr.WriteByte((byte)LocationKind.Pointee);
				break;
			default:
				wr.WriteByte((byte)LocationKind.None);
				break;
		}
	}

	static ValueLocation ReadLocation(ref ArchiveSource source)
	{
		switch ((LocationKind)source.ReadByte())
		{
			case LocationKind.Offset:
				return new ValueLocation.MemberAtOffset(source.ReadInt());
			case LocationKind.Bitfield:
				{
					int offset = source.ReadInt();
					int bitOffset = source.ReadInt(), bitSize = source.ReadInt(), storageSize = source.ReadInt();
					return new ValueLocation.Bitfield(offset, new BitfieldMemberInfo(bitOffset, bitSize, storageSize));
				}
			case LocationKind.FixedRun:
				{
					int stride = source.ReadInt();
					return new ValueLocation.FixedRun(stride, source.ReadInt());
				}
			case LocationKind.CountedRun:
				{
					int stride = source.ReadInt(), countRegister = source.ReadInt(), multiplier = source.ReadInt();
					return new ValueLocation.CountedRun(stride, countRegister, multiplier, source.ReadInt());
				}
			case LocationKind.Pointee:
				return new ValueLocation.Pointee();
			default:
				return null;
		}
	}

	static void WriteStorage(BinaryDataWriter wr, ValueStorage storage)
	{
		if (storage is ValueStorage.FixedSizeVariableType scalar)
		{
			wr.WriteByte((byte)StorageKind.Scalar);
			wr.WriteInt32(scalar.Size);
		}
		else if (storage is ValueStorage.RawBlock block)
		{
			wr.WriteByte((byte)StorageKind.Block);
			wr.WriteInt32(block.Size);
		}
		else
			wr.WriteByte((byte)StorageKind.None);
	}

	static ValueStorage ReadStorage(ref ArchiveSource source)
	{
		switch ((StorageKind)source.ReadByte())
		{
			case StorageKind.Scalar:
				return new ValueStorage.FixedSizeVariableType(source.ReadInt());
			case StorageKind.Block:
				return new ValueStorage.RawBlock(source.ReadInt());
			default:
				return null;
		}
	}

	static ITracedDataValueView FindView(ValueProvider values, string id, ValueStorage storage)
	{
		if (id == null || values == null)
			return null;
		if (values.StringView.ID == id)
			return values.StringView;
		if (storage == null || storage.Size <= 0)
			return null;
		// The scalar views of one size are interchangeable: the stored ID picks the one in use.
		var views = values.GetScalarViews(storage.Size, default(ScalarVariableType)).OfType<ITracedDataValueView>().ToList();
		return views.FirstOrDefault(v => v.ID == id) ?? views.SelectMany(v => v.InterchangeableViews).FirstOrDefault(v => v.ID == id);
	}

	/// <summary>A traced value as a trace file describes it: no live expression stands behind it.</summary>
	class StoredValueInfo : IDebugValueInfo
	{
		public StoredValueInfo(string name, string uniqueID, string typeName, ChangeFlags source, ValueLocation value, ValueStorage owner, ITracedDataValueView view)
		{
			Name = name;
			UniqueID = uniqueID;
			TypeName = typeName;
			Source = source;
			Value = value;
			Owner = owner;
			ValueView = view;
		}

		public string Name { get; }
		public string UniqueID { get; }
		public string TypeName { get; }
		public ChangeFlags Source { get; }
		public ValueLocation Value { get; }
		public ValueStorage Owner { get; }
		public ITracedDataValueView ValueView { get; }
	}
}
