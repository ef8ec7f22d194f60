/*
 * Represents one partition-table entry as a tree node and ties it to a PartitionBase by its
 * position among the valid CSV lines. MatchesSource accepts an entry only when its index equals
 * the one fixed at construction and IsFreeSlot approves the SPIFFS image lookup, so a subclass can
 * claim the entries that do have an image. Commenting out an entry and reordering entries both
 * reopen the CSV through the project registry, rewrite lines in place, and then reload the table
 * from the edited text. A nested browse object exposes offset, size and type to the property grid.
 * A command handler forwards read and write requests using the built binary's offset and size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

class PartitionItem : ProjectItemNode, IBrowsable, DataItem, IBrowsableItem
{
	readonly EspIdfCMakeSubsystem _Project;
	/// <summary>
	/// Position of the entry among the valid CSV lines, fixed at construction. MatchesSource
	/// rejects any entry whose Index differs, so this node keeps tracking the same slot.
	/// </summary>
	readonly int _EntryIndexInCSV;

	public PartitionTable.PartitionBase Partition {get; private set;}
	object DataItem.ModelItem => Partition;
	public ConfigureResult ItemKind
	{
		get
		{
			if (!Partition.IsEditable)
				return ConfigureResult.c;
			return ConfigureResult.e;
		}
	}
	public string Items
	{
		get
		{
			return Partition.Csv.Name ?? "";
		}
	}
	public bool Toolchain
	{
		get
		{
			return Partition.IsEditable;
		}
	}
	public object IsBusy
	{
		get
		{
			return Partition;
		}
	}
	public PartitionItem(EspIdfCMakeSubsystem project, PartitionTable.PartitionBase entry, bool canRename = false) : base(project, canRename)
	{
		_Project = project;
		Metadata = ProjectHost.ImageIndex.Row;
		ItemPath = new FilePath(string.Format("part://[{0}]", entry.Index));
		_EntryIndexInCSV = entry.Index;
		// Uses the same check that later refreshes use, and sets Partition and ShortName only when
		// the entry passes it.
		MatchesSource(entry);
		Context = new PartitionCommandHandler(this);
	}

	public override bool MatchesSource(object newValue)
	{
		var e = newValue as PartitionTable.PartitionBase;
		if (e == null || e.Index != _EntryIndexInCSV)
			return false;
		// lib stays null unless the entry has a name and a project model is loaded, because only
		// then is the image lookup attempted.
		ProjectSelection lib = null;
		if (e.Csv.Name != null && _Project.ProjectModel != null)
			_Project.ProjectModel.SpiffsImages.TryGetValue(e.Csv.Name, out lib);

		if (!IsFreeSlot(lib))
			return false;

		Partition = e;
		string txt = e.DisplayName ?? "(unnamed)";
		ShortName = txt;
		return true;
	}

	/// <summary>
	/// Here true means that no SPIFFS image is registered for the entry. SpiffsPartitionItem
	/// overrides this to require an image, which splits entries between the two node types.
	/// </summary>
	protected virtual bool IsFreeSlot(ProjectSelection lib)
	{
		if (lib != null)
			return false;
		return true;
	}
	public override BrowseObjectBase Validate()
	{
		var obj = new ItemSet(CreateBrowseObject(), Label, "Partition Properties");
		return obj;
	}

	protected virtual BrowseObject CreateBrowseObject()
	{
		return new BrowseObject(this);
	}

	/// <summary>
	/// Comments out this partition's CSV line by prefixing it with '#'. It counts only lines that
	/// parse as valid entries and stops at the one whose count equals Partition.Index. For example,
	/// if only lines A and B parse, A counts 0 and B counts 1, so Index 1 turns B into #B. The
	/// table is then reloaded from the edited text.
	/// </summary>
	public virtual void MarkPartitionIndex(bool undo)
	{
		if (!Partition.Table.IsWritable)
			throw new PartitionTable.NotEditableException();
		IKeyValueStore text = HostHelpers.AppServices.ProjectRegistry.OpenFile(Partition.Table.CsvPath, -1, -1, ExportFlags.d);
		string[] newLines = text.ListNames();
		int indexInCSV = 0;
		for (int i = 0; i < newLines.Length; i++)
			if (PartitionTable.CsvPartitionEntry.ParseLine(Partition.Table.CsvPath, i, newLines[i]).IsValid)
			{
				// The post-increment compares the count from before this line, so the first valid
				// line matches Index 0.
				if (indexInCSV++ == Partition.Index)
				{
					text.SetComment(i, "#" + newLines[i]);
					break;
				}
			}
		Partition.Table.Load(text.ListNames());
	}

	/// <summary>
	/// Updates both the model entry and the node label. The SPIFFS subclass also renames its image
	/// target.
	/// </summary>
	public virtual void Rename(string name)
	{
		Partition.SetName(name);
		ShortName = name;
	}

	public void SetComment(string entityId)
	{
	}

	/// <summary>
	/// Accepts an insert drop only when every dragged item is a partition node. A single other item
	/// rejects the whole set, and an empty set is accepted.
	/// </summary>
	public SetupOptions ValidateInsertDrop(IEnumerable<DataItem> entities)
	{
		if (entities.Count(e => !(e is PartitionItem)) != 0)
			return SetupOptions.None;
		return SetupOptions.Move;
	}

	/// <summary>
	/// A move drop needs only one partition node among the items, and returns None only when there
	/// are none.
	/// </summary>
	public SetupOptions ValidateMoveDrop(IEnumerable<DataItem> entities)
	{
		if (entities.Count(e => e is PartitionItem) != 0)
			return SetupOptions.Move;
		return SetupOptions.None;
	}

	/// <summary>
	/// Moves the dropped partitions so they sit just before this item's slot. The file line numbers
	/// of valid entries stay where they are; only the text on those lines is rewritten.
	/// </summary>
	public void ReorderPartitions(IEnumerable<DataItem> movedEntities, SetupOptions movementType)
	{
		string[] lines;
		PartitionTable.CsvPartitionEntry info;

		if (!Partition.Table.IsWritable)
			throw new PartitionTable.NotEditableException();
		IKeyValueStore text = HostHelpers.AppServices.ProjectRegistry.OpenFile(Partition.Table.CsvPath, -1, -1, ExportFlags.d);
		lines = text.ListNames();
		var newIndices = new List<int>();

		for (int i = 0; i < lines.Length; i++)
		{
			info = PartitionTable.CsvPartitionEntry.ParseLine(Partition.Table.CsvPath, i, lines[i]);
			if (info.IsValid)
				newIndices.Add(i);
		}

		// The file and the loaded table must agree on the entry count, or table indices would map
		// to the wrong lines.
		if (newIndices.Count != Partition.Table.Partitions.Length)
			throw new Exception("Unexpected partition count");

		string[] newLines = newIndices.ArraySelect(si => lines[si]);
		int[] moved = movedEntities.OfType<PartitionItem>().ArraySelect(x => x.Partition.Index);

		int insertionPoint = this.Partition.Index;
		List<int> backIndices = new List<int>();

		// Builds the new order by inserting the moved indices at the target slot and skipping them
		// at their old places. For example, with 5 entries, moved {3} and target 1, the order is
		// 0,3,1,2,4.
		for (int i = 0; i < Partition.Table.Partitions.Length; i++)
		{
			if (i == insertionPoint)
				backIndices.AddRange(moved);

			if (!moved.Contains(i))
				backIndices.Add(i);
		}

		// A duplicated moved index, or one outside the table, changes the count, so the write is
		// refused.
		if (backIndices.Count != Partition.Table.Partitions.Length)
			throw new Exception("Invalid target partition count");

		// File line newIndices[i] receives the text that was at table position backIndices[i].
		// Lines that are not entries keep their place.
		for (int i = 0; i < backIndices.Count; i++)
			text.SetComment(newIndices[i], newLines[backIndices[i]]);

		Partition.Table.Load(text.ListNames());
	}

	/// <summary>
	/// Property-grid view of the bound partition. Every read goes through the item's current
	/// Partition, so the view follows later refreshes.
	/// </summary>
	public class BrowseObject
	{
		readonly PartitionItem _Item;

		public BrowseObject(PartitionItem embeddedResourceItem)
		{
			_Item = embeddedResourceItem;
		}

		private PartitionTable.PartitionBase Entry
		{
			get
			{
				return _Item.Partition;
			}
		}

		[PropertyDisplay("Offset", null)]
		public string Offset
		{
			get
			{
				return Entry.Offset;
			}
			set
			{
				try
				{
					// ParseNumber yields null for unparsable text. That case, and any failure in
					// SetOffset, is reported through HandleException rather than escaping the
					// setter.
					var offset = SizeFormatter.ParseNumber(value);

					if (offset == null)
						throw new Exception("Invalid offset value.");

					Entry.SetOffset((int)offset.Value);
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}
		}
		/// <summary>
		/// An offset counts as fixed when the CSV entry carries an explicit value. Turning it on
		/// copies the offset from the built binary, so a build is needed first; turning it off
		/// clears the CSV offset.
		/// </summary>
		[PropertyDisplay("Offset is Fixed", null)]
		public bool OffsetIsFixed
		{
			get
			{
				var m = Entry.Csv;
				return m.Offset.HasValue;
			}
			set
			{
				// Skips the write when the state does not change.
				if (value == OffsetIsFixed)
					return;

				try
				{
					if (value)
					{
						if (!Entry.Binary.IsValid)
							throw new Exception("Unknown partition offset. Build the project first");
						Entry.SetOffset((int)Entry.Binary.Offset);
					}
					else
					{
						Entry.SetOffset(null);
					}
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}
		}
		[PropertyDisplay("Type", null)]
		public ItemReference Type
		{
			get
			{
				return Entry.TypeEditor;
			}
		}
		[PropertyDisplay("Subtype", null)]
		public ItemReference Subtype
		{
			get
			{
				return Entry.SubtypeEditor;
			}
		}
		[PropertyDisplay("Size", null)]
		public string Size
		{
			get
			{
				return Entry.Size;
			}
			set
			{
				try
				{
					var size = SizeFormatter.ParseNumber(value);

					if (size == null)
						throw new Exception("Invalid size value.");

					Entry.SetSize((int)size.Value);
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}
		}
	}

	/// <summary>
	/// Handles only ReadPartition and WritePartition, passing the built binary's offset and size.
	/// Other ids are left alone, and QueryCommandState returns null for them.
	/// </summary>
	protected class PartitionCommandHandler : CommandHandlerBase
	{
		readonly PartitionItem owner;

		public PartitionCommandHandler(PartitionItem item)
		{
			owner = item;
		}
		public object CommandId
		{
			get
			{
				return global::CommandId.PartitionMenu;
			}
		}
		public virtual void HandleCommand(CommandContext targetWindow, object uiArguments)
		{
			if (uiArguments is global::CommandId)
			{
				var mc = (global::CommandId)uiArguments;
				if (mc == global::CommandId.ReadPartition || mc == global::CommandId.WritePartition)
					owner._Project.ReadWritePartition(mc, owner.Partition.Binary.Offset, owner.Partition.Binary.Size);
			}
		}
		public virtual bool? QueryCommandState(object id)
		{
			if (id is global::CommandId)
			{
				var mc = (global::CommandId)id;
				if (mc == global::CommandId.ReadPartition || mc == global::CommandId.WritePartition)
					return true;
			}
			return null;
		}
	}
}
