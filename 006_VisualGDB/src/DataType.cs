using System.Collections.Generic;
using System.IO;

/// <summary>
/// A type that the debug information describes: its name, its size and, for a typedef or a
/// const/volatile form, the type it stands for.
/// </summary>
public class DataType
{
	public readonly string Name;
	/// <summary>
	/// Set for a declaration without a body (e.g. "struct foo;"); the definition under the same
	/// name is looked up instead.
	/// </summary>
	public readonly bool IsDeclaration;
	private readonly int? _size;
	/// <summary>
	/// Index of the type a typedef or qualified type stands for, in the owning type list.
	/// </summary>
	public readonly ScopedIndex Underlying;
	internal DebugInfo Owner;

	public DataType(string name, int? size, bool isDeclaration, ScopedIndex underlying)
	{
		Name = name;
		_size = size;
		IsDeclaration = isDeclaration;
		Underlying = underlying;
	}

	/// <summary>
	/// The type's own size, else the size of the type it stands for; null when neither is known.
	/// </summary>
	public int? GetSize()
	{
		return _size ?? StripTypedefs()?._size;
	}

	/// <summary>
	/// Follows typedefs and qualifiers down to the type they name. A chain that loops or breaks
	/// ends at the last type reached.
	/// </summary>
	public DataType StripTypedefs()
	{
		DataType type = this;
		for (int steps = 0; steps < 64 && type.Underlying.IsGlobal; steps++)
		{
			DataType next = type.Owner?.FindType(type.Underlying);
			if (next == null)
				break;
			type = next;
		}
		return type;
	}

	/// <summary>
	/// A struct type writes its members after the common fields; Read tells the two apart by the
	/// first byte.
	/// </summary>
	internal void Write(BinaryWriter writer)
	{
		var structType = this as DebugStructType;
		writer.Write((byte)(structType != null ? 1 : 0));
		writer.Write(Name ?? "");
		writer.Write(_size ?? -1);
		writer.Write(IsDeclaration);
		writer.WriteIndex(Underlying);
		if (structType == null)
			return;
		writer.Write(structType.Members.Count);
		foreach (DebugStructType.DebugStructMember member in structType.Members)
		{
			writer.Write(member.Name ?? "");
			writer.Write(member.Offset);
			writer.WriteIndex(member.TypeIndex);
		}
	}

	internal static DataType Read(BinaryReader reader)
	{
		bool isStruct = reader.ReadByte() == 1;
		string name = reader.ReadString();
		int size = reader.ReadInt32();
		bool isDeclaration = reader.ReadBoolean();
		ScopedIndex underlying = reader.ReadIndex();
		int? knownSize = size < 0 ? (int?)null : size;
		if (!isStruct)
			return new DataType(name, knownSize, isDeclaration, underlying);
		var result = new DebugStructType(name, knownSize, isDeclaration);
		int count = reader.ReadInt32();
		for (int i = 0; i < count; i++)
			result.Members.Add(new DebugStructType.DebugStructMember { Name = reader.ReadString(), Offset = reader.ReadInt32(), TypeIndex = reader.ReadIndex() });
		return result;
	}

	/// <summary>
	/// A struct, class or union with its members; a declaration has none.
	/// </summary>
	public class DebugStructType : DataType
	{
		public readonly List<DebugStructMember> Members = new List<DebugStructMember>();

		public DebugStructType(string name, int? size, bool isDeclaration)
			: base(name, size, isDeclaration, ScopedIndex.Invalid)
		{
		}

		public struct DebugStructMember
		{
			public string Name;
			/// <summary>
			/// Byte offset of the member from the start of the struct.
			/// </summary>
			public int Offset;
			public ScopedIndex TypeIndex;
		}
	}
}
