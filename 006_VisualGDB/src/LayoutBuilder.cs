/*
 * Models layout nodes for a tree view. A group entry keeps its child entries and a relocation list
 * that is created only on first use. An array entry, when it is built, expands into a fixed number
 * of equally sized group entries placed back to back from offset 0.
 */
using System.Collections.Generic;

public partial class LayoutBuilder
{
	private partial class LayoutNode : ITreeModel.ITreeNode, ITreeModel.IChildEntry, ITreeModel.IRelocationEntry
	{
		private class GroupEntry : EntryNodeBase
		{
			readonly List<EntryNodeBase> children;
			List<Relocation> relocations;

			/// <summary>
			/// Returns a snapshot array, so callers cannot change the list, and entries added later
			/// do not appear in an earlier result.
			/// </summary>
			public override IEnumerable<ITreeModel.IChildEntry> Children => children.ToArray();

			/// <summary>
			/// This is null, not an empty sequence, until the first AddRelocation call creates the
			/// list.
			/// </summary>
			public override IEnumerable<ITreeModel.IRelocationEntry> Relocations => relocations?.ToArray();

			public Relocation AddRelocation(Relocation relocation)
			{
				if (relocations == null)
					relocations = new List<Relocation>();
				relocations.Add(relocation);
				return relocation;
			}

			public GroupEntry(GroupEntry parent, uint offset)
				: base(parent, offset)
			{
				children = new List<EntryNodeBase>();
			}

			public GroupEntry(uint offset, uint size)
				: base(offset, size)
			{
				children = new List<EntryNodeBase>();
			}

			public GroupEntry CreateChild(uint offset)
			{
				return new GroupEntry(this, offset);
			}

			public override string ToString() => string.Format("[+{0}/{1}]", h, g);
		}

		private class ArrayEntry : EntryNodeBase
		{
			readonly uint elementSize;
			readonly GroupEntry[] elements;

			public override IEnumerable<ITreeModel.IChildEntry> Elements => elements;

			public override IEnumerable<ITreeModel.IRelocationEntry> Relocations => null;

			public override string Description => base.Description + string.Format(" [{0}x{1}]", elements.Length, elementSize);

			public ArrayEntry(GroupEntry parent, uint elementSize, uint count)
				: base(parent, 0u)
			{
				this.elementSize = elementSize;
				elements = new GroupEntry[(int)count];
				// Element i starts at i * elementSize. For elementSize 8 and count 3 the elements
				// sit at offsets 0, 8 and 16, each 8 bytes long, with no parent.
				for (uint i = 0; i < count; i++)
					elements[(int)i] = new GroupEntry(i * this.elementSize, this.elementSize);
			}

			public override string ToString() => string.Format("[+{0} + {1} x {2}]", h, elements.Length, elementSize);
		}
	}
}
