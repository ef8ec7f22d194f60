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

	internal void Write(BinaryWriter writer)
	{
		writer.Write(Name ?? "");
		writer.Write(_size ?? -1);
		writer.Write(IsDeclaration);
		writer.WriteIndex(Underlying);
	}

	internal static DataType Read(BinaryReader reader)
	{
		string name = reader.ReadString();
		int size = reader.ReadInt32();
		bool isDeclaration = reader.ReadBoolean();
		return new DataType(name, size < 0 ? (int?)null : size, isDeclaration, reader.ReadIndex());
	}
}
