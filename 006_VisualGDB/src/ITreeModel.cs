/// <summary>
/// The contracts of a memory layout tree (groups of fields at offsets, arrays of groups, and the
/// relocations inside them) as the layout views read it.
/// </summary>
public static class ITreeModel
{
	/// <summary>
	/// A node of the layout tree.
	/// </summary>
	public interface ITreeNode
	{
	}

	/// <summary>
	/// An entry listed below a group or array: a field group at an offset.
	/// </summary>
	public interface IChildEntry
	{
	}

	/// <summary>
	/// A relocation recorded inside a group.
	/// </summary>
	public interface IRelocationEntry
	{
	}
}
