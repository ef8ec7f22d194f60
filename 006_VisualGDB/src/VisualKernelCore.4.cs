/*
 * Builds the tree nodes, property objects and context commands for an ESP-IDF project's partitions
 * and components. PartitionTableItem loads the partition CSV into a table object, and it edits
 * that CSV or the SDKConfig partition keys on request. PartitionItem and SpiffsPartitionItem stand
 * for single CSV entries. They comment out or reorder those entries by rewriting whole lines of
 * the CSV. ProjectItem2 labels component targets and adds a library status child, and
 * EspIdfProjectItem builds the top-level node. That top node takes its partition table definition
 * from SDKConfig values, and its command handler gates actions on the state of cdh.c_10.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MeldeTia.Tools;
using System.Drawing;

partial class PartitionTableItem : po
{
	public FileItem PartitionTable
	{
		get { return mPartitionTable; }
		private set { mPartitionTable = value; }
	}

	FileItem mPartitionTable;
	BindingContext mModule;
	/// <summary>
	/// The table currently shown. LoadTable moves the change subscription from the old instance to
	/// the new one, so only one table raises OnTableChanged at a time.
	/// </summary>
	ad3 mTable;

	/// <summary>
	/// Assign loads the table straight away. A missing or unreadable CSV therefore gives an error
	/// child and does not throw out of the constructor.
	/// </summary>
	public PartitionTableItem(BindingContext m, FileItem definition)
		: base(m, true)
	{
		mModule = m;
		Assign(definition);
		m1 = "Partition Table";
		l2 = ProjectHost.ImageIndex.Table;
		k_2 = new PartitionTableCommands(this);
	}

	public override bool Assign(object value)
	{
		FileItem definition = value as FileItem;
		if (definition == null)
			return false;

		PartitionTable = definition;
		d2 = new a71("esp-idf://partitions");
		LoadTable();
		return true;
	}

	/// <summary>
	/// Any failure here, including a missing CSV path or file, is caught, wrapped in a
	/// LoadErrorNode and passed to o1 instead of being thrown.
	/// </summary>
	void LoadTable()
	{
		try
		{
			string csvPath = PartitionTable.c ?? throw new Exception("Partition table CSV file is unknown");
			if (!File.Exists(csvPath))
				throw new FileNotFoundException(csvPath + " does not exist");

			// With no build directory the path still gets built, for example "Unknown build
			// directory\partition_table\partition-table.bin".
			var bin = Path.Combine(mModule.y?.a ?? "Unknown build directory",
				"partition_table\\partition-table.bin");

			var allLines = df.k1.j_2.v1(csvPath, -1, -1, a12.Cached)?.b();

			if (mTable != null)
				mTable.l -= OnTableChanged;
			// The third argument is true only for the Custom layout.
			mTable = new ad3(csvPath, bin, PartitionTable.a == OtaMode.Custom, allLines);
			mTable.l += OnTableChanged;
			a1(mTable.c);
		}
		catch(Exception ex)
		{
			o1(new LoadErrorNode(ex));
		}
	}

	private void OnTableChanged(ad3 obj)
	{
		// A late event from a table that has already been replaced is ignored.
		if (obj == mTable)
			a1(mTable.c);
	}

	void SetStringProperty(string name, c33.z1 value, bool commit = false)
	{
		// mModule.y must be non-null; only a missing g is reported with a message.
		var values = mModule.y.g ?? throw new System.Exception("Missing SDKConfig values");

		values.SetValue(name, value);
		// Commit is optional so that callers can set several keys and commit once, as
		// SetPartitionLayout's callers do.
		if (commit)
			CommitChanges();
	}

	void CommitChanges()
	{
		mModule.y.g?.CommitChanges();
	}

	void SetSimpleBoolPropety(string name, bool value)
	{
		SetStringProperty(name, c33.z1.d(value));
	}

	/// <summary>
	/// Each of the three modes turns exactly one flag on, so TwoOta gives SINGLE_APP false, TWO_OTA
	/// true and CUSTOM false. Nothing is committed here.
	/// </summary>
	void SetPartitionLayout(OtaMode layout)
	{
		SetSimpleBoolPropety("PARTITION_TABLE_SINGLE_APP", layout == OtaMode.SingleFactory);
		SetSimpleBoolPropety("PARTITION_TABLE_TWO_OTA", layout == OtaMode.TwoOta);
		SetSimpleBoolPropety("PARTITION_TABLE_CUSTOM", layout == OtaMode.Custom);
	}

	public override PropertyBag CreateProperties()
	{
		var prop = new kh3(new BrowseObject(this), m2, "Partition Table Properties");
		return prop;
	}

	void UpdateEntry(ad3.f entry, string newFileName, bool autoProgram)
	{
		// Editing needs mTable.p to be true; otherwise ad3.q is thrown before the CSV is touched.
		if (!mTable.p)
		{
			throw new ad3.q();
		}

		var lines = df.k1.j_2.v1(PartitionTable.c, -1, -1, a12.Load);
		lines.f(-1, entry.a());

		// File-system partitions also record their source folder and auto-programming flag. Both
		// changes are saved before the table is reloaded.
		if (newFileName != null)
		{
			mModule.l.c(entry.d, newFileName, autoProgram);
		}
		df.k1.j_2.g1();
		// The reload comes last so that the shown table reflects the lines just saved.
		LoadTable();
	}

	/// <summary>
	/// Copies the current CSV, possibly a preset, into the project source directory under the
	/// configured custom filename or DefaultCsvFileName. It then points the definition at the copy,
	/// switches the layout flags to Custom, writes both filename keys, commits once and calls
	/// mModule.y6(false).
	/// </summary>
	void CustomizePartitionTable()
	{
		if (!File.Exists(PartitionTable.c))
			throw new Exception("Could not locate the existing CSV file (" + PartitionTable.c + ")");

		var filename = mModule.y?.g?.TryGetValue("PARTITION_TABLE_CUSTOM_FILENAME")?.f() ?? DefaultCsvFileName;
		var csvPath = Path.Combine(mModule.y.h, filename);

		// The prompt shows only when the target already exists. If the user declines, the existing
		// file is kept, but the settings still switch to it.
		if (!File.Exists(csvPath) || rq3.h("Overwrite " + filename + "?", new object[0]))
			File.Copy(PartitionTable.c, csvPath, true);

		PartitionTable.c = csvPath;

		SetPartitionLayout(OtaMode.Custom);

		SetStringProperty("PARTITION_TABLE_CUSTOM_FILENAME", c33.z1.k(filename));

		SetStringProperty("PARTITION_TABLE_FILENAME", c33.z1.k(filename));
		CommitChanges();
		mModule.y6(false);
	}

	/// <summary>
	/// Does nothing when the layout is already Custom. Declining the prompt throws
	/// OperationCanceledException, which ends the calling Add command before UpdateEntry runs.
	/// </summary>
	private void PrepareToEditPartitions()
	{
		if (PartitionTable.a == OtaMode.Custom)
			return;
		if (!rq3.h("Editing partitions requires switching to a per-project partition table layout. Proceed?", new object[0]))
			throw new OperationCanceledException();
		CustomizePartitionTable();
	}

	public void Refresh()
	{
		LoadTable();
	}

	/// <summary>
	/// A child node that keeps the load exception and hands it to rq3.b when asked to show the
	/// error.
	/// </summary>
	internal class LoadErrorNode : ix1.e
	{
		readonly Exception inner;

		public LoadErrorNode(Exception inner) : base(null, "Load failed")
		{
			this.inner = inner;
		}

		public override wm3 ErrorStatus => wm3.a(2);

		public override bool ShowError()
		{
			rq3.b(inner);
			return true;
		}
	}

	public class BrowseObject
	{
		readonly PartitionTableItem _Item;

		public BrowseObject(PartitionTableItem embeddedResourceItem)
		{
			_Item = embeddedResourceItem;
		}

		/// <summary>
		/// The setter only rewrites the three layout flags and commits. Unlike
		/// CustomizePartitionTable, it copies no CSV and does not reload the table.
		/// </summary>
		public OtaMode Layout
		{
			get { return _Item.PartitionTable.a; }
			set 
			{
				_Item.SetPartitionLayout(value);
				_Item.CommitChanges();

				_Item.PartitionTable.a = value;
			}
		}

		[ke3("Offset in FLASH", null)]
		public string Offset
		{
			get
			{
				if (!_Item.PartitionTable.b.HasValue)
					return "Unknown";
				// Lowercase hex with at least four digits, so 32768 gives "0x8000" and 65536 gives
				// "0x10000".
				return string.Format("0x{0:x4}", _Item.PartitionTable.b.Value);
			}
			set
			{
				// Unparsable text throws. A valid value is committed at once and then mirrored
				// into the in-memory definition as an int.
				var offset = xy.g(value);
				if (!offset.HasValue)
					throw new System.Exception("Invalid value");

				_Item.SetStringProperty("PARTITION_TABLE_OFFSET", new c33.z1(String.Format("0x{0:x4}", offset.Value), c33.p.Number), true);
				_Item.PartitionTable.b = (int)offset.Value;
			}
		}
	}

	private class PartitionTableCommands : CommandHandlerBase
	{
		readonly PartitionTableItem mThis;

		public PartitionTableCommands(PartitionTableItem t)
		{
			mThis = t;
		}

		public object MenuId => w81.PartitionTableMenu;

		public void Execute(ni1 w, object x)
		{
			if (!(x is w81))
				return;

			switch ((w81)x)
			{
				case w81.BuildProject:
					// Builds the target named "partition_table_bin" from q4, and throws when no
					// such target exists.
					mThis.mModule.c7(mThis.mModule.q4.FirstOrDefault(t => t.b.name == "partition_table_bin") ?? throw new System.Exception("No 'partition_table_bin' target."), VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, false, false, false);
					return;

				case w81.ReloadPartitionTable:
					mThis.LoadTable();
					return;
				case w81.CustomizePartitionTable:
					mThis.CustomizePartitionTable();
					// CanExecute only enables this command while the layout is not yet Custom.
					rq3.k("The project has been switched to a custom partition table layout. You can now add entries via the context menu in Solution Explorer.", new object[0]);
					return;
				case w81.OpenPartitionTableCSV:
					// The CSV is opened with a12.Edit, which CanExecute only allows for the Custom
					// layout.
					df.k1.j_2.v1(mThis.PartitionTable.c, -1, -1, a12.Edit);
					return;

				case w81.AddSubpartition:
				{
					mThis.PrepareToEditPartitions();
					var newEntry = VisualGDB.WPF.Embedded.NewIDFPartitionWindow.Run();
					mThis.UpdateEntry(newEntry, null, false);
					break;
				}
				case w81.AddSPIFFSPartition:
					{
						mThis.PrepareToEditPartitions();
						// The SPIFFS dialog needs the project source directory. The chosen target
						// directory and auto-program flag go to UpdateEntry so they are saved with
						// the entry.
						var sourceDir = mThis.mModule.y?.h;
						if (sourceDir == null)
							throw new System.Exception("Unknown source directory");
						var result = VisualGDB.WPF.Embedded.NewSPIFFSPartitionWindow.Run(sourceDir);
						mThis.UpdateEntry(result.ToEntry(), result.TargetDirectory, result.AutoProgram);
					}
					break;
			}
		}

		/// <summary>
		/// Returns true, or a value that depends on the layout, for the commands listed here, and
		/// null for anything else.
		/// </summary>
		public Boolean? CanExecute(object x)
		{
			if (x is w81)
			{
				switch ((w81)x)
				{
					case w81.BuildProject:
					case w81.ReloadPartitionTable:
					case w81.AddSPIFFSPartition:
					case w81.AddSubpartition:
						return true;
					case w81.CustomizePartitionTable:
						return mThis.PartitionTable.a != OtaMode.Custom;
					case w81.OpenPartitionTableCSV:
						return mThis.PartitionTable.a == OtaMode.Custom;
				}
			}
			return null;
		}
	}
}

/// <summary>
/// Tree node for one CSV partition entry. Edits rewrite the CSV lines through PartitionEntry.s.
/// </summary>
class PartitionItem : po, mx1, pe1, rd2
{
	public ModuleItem PartitionEntry
	{
		get { return mEntry; }
		private set { mEntry = value; }
	}

	/// <summary>
	/// Follows the same PartitionEntry.v flag as IsDefaultEntry.
	/// </summary>
	public ld2 Kind
	{
		get
		{
			if (!PartitionEntry.v)
				return ld2.Enabled;
			return ld2.AlwaysEnabled;
		}
	}

	public string RelatedPath
	{
		get { return this.PartitionEntry.j.d ?? ""; }
	}

	public bool IsDefaultEntry
	{
		get { return this.PartitionEntry.v; }
	}

	public object EntryObject
	{
		get { return PartitionEntry; }
	}

	public PartitionItem(BindingContext m, ModuleItem newEntry, bool nofullPath = false)
		: base(m, nofullPath)
	{
		this.mModule = m;
		l2 = ProjectHost.ImageIndex.Row;
		this.d2 = new a71(string.Format("part://[{0}]", newEntry.l));
		this.mID = newEntry.l;
		Assign(newEntry);
		k_2 = new ItemCommands(this);
	}

	/// <summary>
	/// The PathMap is looked up by entry.j.d in mModule.y.d. The base CanAttach accepts only
	/// entries without a map, while SpiffsPartitionItem requires one, so each entry fits only one
	/// of the two node kinds.
	/// </summary>
	public override bool Assign(object value)
	{
		var entry = (value as ModuleItem);
		if (entry == null || entry.l != this.mID)
			return false;

		PathMap target = null;
		if (entry.j.d != null && mModule.y != null)
			mModule.y.d.TryGetValue(entry.j.d, out target);

		if (!CanAttach(target))
			return false;

		this.PartitionEntry = entry;
		var name = entry.z ?? "(unnamed)";
		this.m1 = name;
		return true;
	}

	protected virtual bool CanAttach(PathMap target)
	{
		if (target != null)
			return false;

		return true;
	}

	ModuleItem mEntry;
	BindingContext mModule;
	int mID;

	public override PropertyBag CreateProperties()
	{
		var prop = new kh3(CreateBrowseObject(), m2, "Partition Properties");
		return prop;
	}

	protected virtual BrowseObject CreateBrowseObject()
	{
		return new BrowseObject(this);
	}

	public virtual void CommentOut(bool value)
	{
		if (!PartitionEntry.s.p)
		{
			throw new ad3.q();
		}

		var lines = df.k1.j_2.v1(PartitionEntry.s.e, -1, -1, a12.Load);
		var names = lines.b();

		for (int i = 0, counter = 0; i < names.Length; i++)
		{
			if (ad3.f.i(PartitionEntry.s.e, i, names[i]).h)
			{
				if (counter++ == PartitionEntry.l)
				{
					lines.c(i, "#" + names[i]);
					break;
				}
			}
		}

		PartitionEntry.s.o(lines.b());
	}

	public virtual void Rename(string newlabel)
	{
		this.PartitionEntry.f(newlabel);
		this.m1 = newlabel;
	}

	public void OnRenamed(string text)
	{

	}

	/// <summary>
	/// Move only when every dragged item is a PartitionItem. An empty set counts as zero
	/// non-partitions and also yields Move.
	/// </summary>
	public DropEffect GetDragEffectForForeign(IEnumerable<pe1> items)
	{
		if (items.Count(v => !(v is PartitionItem)) != 0)
			return DropEffect.None;
		return DropEffect.Move;
	}

	/// <summary>
	/// Move when at least one dragged item is a PartitionItem, so an empty set yields None.
	/// </summary>
	public DropEffect GetDragEffectForOwn(IEnumerable<pe1> items)
	{
		if (items.Count(v => v is PartitionItem) != 0)
			return DropEffect.Move;
		return DropEffect.None;
	}

	public void MoveItems(IEnumerable<pe1> items, DropEffect direction)
	{
		if (!this.PartitionEntry.s.p)
		{
			throw new ad3.q();
		}

		var lines = df.k1.j_2.v1(PartitionEntry.s.e, -1, -1, a12.Load);
		var names = lines.b();

		// Maps the n-th entry to its line number, so comments and blank lines keep their places
		// when entries are reordered.
		List<int> line2index = new List<int>();
		for (int i = 0; i < names.Length; i++)
		{
			if (ad3.f.i(PartitionEntry.s.e, i, names[i]).h)
			{
				line2index.Add(i);
			}
		}

		// The lines must agree with the loaded table, or the indices below would point at the
		// wrong entries.
		if (line2index.Count != PartitionEntry.s.c.Length)
			throw new Exception("Unexpected partition count");

		var plainNames = line2index.ArraySelect(i => names[i]);

		var otherIndices = items.OfType<PartitionItem>().ArraySelect(i => i.PartitionEntry.l);

		var selectedIndex = this.PartitionEntry.l;

		// The dragged entries go just before the drop target and the rest keep their order. With
		// entries 0 to 3 and entry 3 dropped on entry 1, the loop gives 0, 3, 1, 2. Dropping an
		// entry on itself leaves the order unchanged.
		List<int> newIndexes = new List<int>();
		for (int i = 0; i < PartitionEntry.s.c.Length; i++)
		{
			if (i == selectedIndex)
				newIndexes.AddRange(otherIndices);
			if (!otherIndices.Contains(i))
				newIndexes.Add(i);
		}
		// A duplicate or out-of-range dragged index, or a drop target outside 0 to n-1, changes
		// the count and ends up here.
		if (newIndexes.Count != PartitionEntry.s.c.Length)
			throw new Exception("Invalid target partition count");

		// Whole entry lines are written into the entry slots in their new order.
		for (int i = 0; i < newIndexes.Count; i++)
			lines.c(line2index[i], plainNames[newIndexes[i]]);

		PartitionEntry.s.o(lines.b());
	}

	public class BrowseObject
	{
		readonly PartitionItem _Item;

		public BrowseObject(PartitionItem embeddedResourceItem)
		{
			_Item = embeddedResourceItem;
		}

		ModuleItem Entry { get { return _Item.PartitionEntry; } }

		[ke3("Offset", null)]
		public string Offset
		{
			get
			{
				return Entry.a;
			}
			// Failures, including unparsable text, are shown through rq3.b rather than thrown,
			// unlike the table-level Offset setter.
			set
			{
				try
				{
					var ival = xy.s(value);
					if (!ival.HasValue)
						throw new System.Exception("Invalid offset value.");
					
					Entry.t((int)ival.Value);
				}
				catch (Exception e)
				{
					rq3.b(e);
				}
			}
		}

		[ke3("Offset is Fixed", null)]
		public bool OffsetIsFixed
		{
			// The offset counts as fixed when j.c has a value. Fixing it copies the current u.f,
			// which needs u.c to be true, and unfixing it passes null to t.
			get
			{
				var flags = Entry.j;
				return flags.c.HasValue;
			}
			set
			{
				// Setting the current value again writes nothing.
				if (value == OffsetIsFixed)
					return;

				try
				{
					if (value)
					{
						if (!Entry.u.c)
							throw new System.Exception("Unknown partition offset. Build the project first");
						Entry.t((int)Entry.u.f);
					}
					else
					{
						Entry.t(null);
					}
				}
				catch (Exception e)
				{
					rq3.b(e);
				}
			}
		}

		[ke3("Type", null)]
		public nk1 Type
		{
			get
			{
				return Entry.n;
			}
		}

		[ke3("Subtype", null)]
		public nk1 Subtype
		{
			get
			{
				return Entry.p;
			}
		}

		[ke3("Size", null)]
		public string Size
		{
			get
			{
				return Entry.w;
			}
			// Same parse-and-report pattern as Offset, applied through h1.
			set
			{
				try
				{
					var ival = xy.s(value);
					if (!ival.HasValue)
						throw new System.Exception("Invalid size value.");
					Entry.h1((int)ival.Value);
				}
				catch (Exception e)
				{
					rq3.b(e);
				}
			}
		}
	}

	protected class ItemCommands : CommandHandlerBase
	{
		readonly PartitionItem mThis;

		public ItemCommands(PartitionItem e)
		{
			mThis = e;
		}

		public object MenuId => w81.PartitionMenu;

		/// <summary>
		/// Both commands pass the entry's u.f and u.h to mModule.m. Other commands are ignored.
		/// </summary>
		public virtual void Execute(ni1 w, object x)
		{
			if (!(x is w81))
				return;

			var command = (w81)x;
			switch (command)
			{
				case w81.OpenPartitionDirectory:
				case w81.HexdumpPartition:
					mThis.mModule.m(command, mThis.PartitionEntry.u.f, mThis.PartitionEntry.u.h);
					break;
			}
		}

		public virtual Boolean? CanExecute(object x)
		{
			if (x is w81)
			{
				switch ((w81)x)
				{
					case w81.OpenPartitionDirectory:
					case w81.HexdumpPartition:
						return true;
				}
			}
			return null;
		}
	}
}

/// <summary>
/// Partition node attached to a PathMap. Its children are the targets of that map's b, and its
/// settings live in the properties returned by d1.w2.u(mMap.c).
/// </summary>
class SpiffsPartitionItem : PartitionItem, mb3
{
	PathMap mMap;

	public bool IsFileSystem { get { return true; } }

	public string TargetName
	{
		get
		{
			return mMap?.b?.j?.t;
		}
	}

	/// <summary>
	/// The base constructor's Assign already calls the overridden CanAttach, so mMap is set before
	/// this body runs. The body then replaces the base command handler.
	/// </summary>
	public SpiffsPartitionItem(BindingContext m, ModuleItem newEntry)
		: base(m, newEntry, true)
	{
		k_2 = new SpiffsCommands(this);
	}

	public override void CommentOut(bool value)
	{
		base.CommentOut(value);
		// After the CSV edit, the mapped c is passed to d1.w2.a2 with false.
		if (mMap.c != null)
			d1.w2.a2(mMap.c, false);
	}

	/// <summary>
	/// A missing "spiffs.source" value gives "". Otherwise the value is resolved against the
	/// directory returned by d1.c2_2 and made absolute.
	/// </summary>
	public string GetSourceDirectory()
	{
		var properties = d1.w2.u(mMap.c);
		var rawVarFile = gw1.e(properties.f("spiffs.source", true));
		if (rawVarFile == null)
			return "";

		var buildDir = d1.c2_2(mMap.c, null, false);
		return Path.GetFullPath(Path.Combine(buildDir, rawVarFile));
	}

	public override void Rename(string newlabel)
	{
		base.Rename(newlabel);
		var properties = d1.w2.u(mMap.c);
		// The new label is also written to "target.name", so the CSV label and that property
		// change together.
		gw1.d(properties.f("target.name", true), newlabel);
	}

	protected override PartitionItem.BrowseObject CreateBrowseObject()
	{
		return new BrowseObject(this);
	}

	/// <summary>
	/// Unsubscribes from the previous map before anything else, so an item that is attached again
	/// never listens twice. A null target is rejected, which is the opposite of the base rule.
	/// </summary>
	protected override bool CanAttach(PathMap target)
	{
		if (mMap?.b != null)
			mMap.b.c -= this.OnTargetsChanged;
		if (target == null)
			return false;
		mMap = target;
		if (mMap.b != null)
			mMap.b.c += this.OnTargetsChanged;

		UpdateChildren();
		return true;
	}

	public void RefreshPartitions()
	{
		if (mMap.b != null)
			d1.e3<ProjectBase, ProjectHost.ImageIndex, ProjectNode>(mMap.b, true);
	}

	void UpdateChildren()
	{
		// No map or no targets gives an empty child list.
		a1(mMap?.b?.p ?? new Target[0]);
	}

	void OnTargetsChanged(kd<ProjectBase, ProjectHost.ImageIndex, ProjectNode>.t sender, Target[] updatedResources)
	{
		// Changes from any other map's b are ignored.
		if ((object)sender == mMap?.b)
			UpdateChildren();
	}

	private class SpiffsCommands : PartitionItem.ItemCommands
	{
		readonly SpiffsPartitionItem mItem;
		readonly sc<ProjectBase, ProjectHost.ImageIndex, ProjectNode>.atd mTargetCommands;

		public SpiffsCommands(SpiffsPartitionItem item)
			: base(item)
		{
			mItem = item;
			mTargetCommands = new sc<ProjectBase, ProjectHost.ImageIndex, ProjectNode>.atd(item);
		}

		/// <summary>
		/// The target-level handler takes a command only when it reports exactly true. null or
		/// false falls back to the partition commands.
		/// </summary>
		public override void Execute(ni1 w, object x)
		{
			var supported = mTargetCommands.CanExecute(x);
			if (supported == true)
			{
				mTargetCommands.Execute(w, x);
				return;
			}

			//We need to call the base class handler which will take the appropriate actions.
			base.Execute(w, x);
		}

		public override Boolean? CanExecute(object x)
		{
			var supported = mTargetCommands.CanExecute(x);
			if (supported == true)
				return true;
			return base.CanExecute(x);
		}
	}

	public class BrowseObject : PartitionItem.BrowseObject
	{
		readonly SpiffsPartitionItem _Item;

		public BrowseObject(SpiffsPartitionItem item)
			: base(item)
		{
			_Item = item;
		}

		[ke3("FS Directory", null)]
		public string SourceDir
		{
			get
			{
				return _Item.GetSourceDirectory();
			}

			// The value goes through u62.q with the c2_2 directory, and backslashes become forward
			// slashes before it is stored in "spiffs.source".
			set
			{
				var properties = _Item.d1.w2.u(_Item.mMap.c);
				var abs = _Item.d1.c2_2(_Item.mMap.c, null, false);

				string b = u62.q(abs, value, false).Replace('\\', '/');

				gw1.d(properties.f("spiffs.source", true), b);
			}
		}

		[ke3("Program Automatically", null)]
		public bool ProgramAutomatically
		{
			get
			{
				var properties = _Item.d1.w2.u(_Item.mMap.c);
				var items = gw1.a(properties.f("spiffs.options", true));
				// Reports whether the "spiffs.options" list contains FLASH_IN_PROJECT.
				return items.Contains(FLASH_IN_PROJECT);
			}

			set
			{
				var properties = _Item.d1.w2.u(_Item.mMap.c);
				// The property must be a yd3.n list. Turning the flag off removes only the first
				// matching item and does nothing if there is none.
				var listValue = ((object)properties.f("spiffs.options", true) as yd3.n) ?? throw new System.Exception("Not a list property");

				if(value)
					gw1.i(listValue, new string[] { FLASH_IN_PROJECT });
				else
				{
					var existing = listValue.g_2.FirstOrDefault(t => t.h == FLASH_IN_PROJECT);
					if (existing != null)
						listValue.c_2(existing);
				}
			}
		}
	}
}

partial class ProjectItem2 : wl3
{
	public ProjectItem2(BindingContext m, ProjectNode target, bool nofullPath = false)
		: base(m, target, nofullPath)
	{
		// Targets for which kz1.a is true get the unit-test icon and label; targets of type j only
		// get the package icon.
		if (kz1.a(target))
		{
			this.l2 = ProjectHost.ImageIndex.UnitTest;
			this.m1 = ProjectItem2.UnitTestLabel;
		}
		else if (target.b.type == j)
		{
			this.l2 = ProjectHost.ImageIndex.Package;
		}
	}

	public override bool Assign(object value)
	{
		if (!base.Assign(value))
			return false;

		var label = j8.j(this.d2.h());
		// A leading lowercase "lib" is stripped, so "libfoo" becomes "foo". A null label stays
		// null.
		if (label?.StartsWith("lib") == true)
			label = label.Substring(3);

		this.m1 = label;

		return true;
	}

	/// <summary>
	/// Only targets of type j for which kz1.a is false can be EnabledByDefault. A target whose b1
	/// lies under the folder y.i or the executing assembly's directory stays Enabled, and any
	/// exception also gives Enabled.
	/// </summary>
	public override ld2 Kind
	{
		get
		{
			if (f1.b.type != j)
				return ld2.Enabled;
			if (kz1.a(f1))
				return ld2.Enabled;
			try
			{
				if (f1.b1 != null)
				{
					string fn = Path.GetFullPath(f1.b1);
					if (((BindingContext)(object)d1).y?.i is string ide_folder && u62.k(fn, ide_folder))
						return ld2.Enabled;
					if (u62.k(fn, Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)))
						return ld2.Enabled;
				}

				return ld2.EnabledByDefault;
			}
			catch
			{
				return ld2.Enabled;
			}
		}
	}

	public override void CommentOut(bool value)
	{
		((object)d1.w2 as cu2)?.s(f1, value);
	}

	public override bool IsDefaultEntry
	{
		get { return false; }
	}

	protected override void DefineEmbeddedResources(ref IEnumerable<Target> addTo)
	{
		base.DefineEmbeddedResources(ref addTo);
		// k12.n items are dropped and the status node goes first. WhereNotNull then removes the
		// status node when it is null.
		addTo = addTo
			.Where(v => !(v is k12.n))
			.PrependSlow(GetLibraryStatusNode())
			.WhereNotNull();
	}

	/// <summary>
	/// The checks run in order. The ReportBrokenLibraries setting off gives no node, !xb.f1 gives
	/// NotResolved, and the two n02 cases give no node. Under Fix the node is sp.d if set,
	/// otherwise Configured or SupportedButNotConfigured depending on sp.f. Everything else,
	/// including a null sp, gives Unknown.
	/// </summary>
	private Target GetLibraryStatusNode()
	{
		if (!wj1.a(wj1.b.ReportBrokenLibraries, false))
			return null;

		var xb = (BindingContext)(object)this.d1;
		if (!xb.f1)
			return new ProjectItem(this.f1, ProjectItem.c.NotResolved);

		var sp = (object)this.f1.g1 as n02;
		if (sp != null && sp.d == null && sp.b)
			return null; //It's associated via BSP

		if (sp != null && sp.e == n02.a.Ignore)
			return null; //We've decided to ignore this library
		else if (sp != null && sp.e == n02.a.Fix)
		{
			if (sp.d != null)
				return sp.d;
			else if (sp.f)
				return new ProjectItem(this.f1, ProjectItem.c.Configured);
			else
				return new ProjectItem(this.f1, ProjectItem.c.SupportedButNotConfigured);
		}
		return new ProjectItem(this.f1, ProjectItem.c.Unknown);
	}

	protected override wl3.atv CreateTargetObject()
	{
		return new TargetCommands(this);
	}

	protected class TargetCommands : wl3.atv
	{
		readonly ProjectItem2 mThis;

		BindingContext Module
		{
			get { return (BindingContext)(object)mThis.d1; }
		}

		public TargetCommands(ProjectItem2 t)
			: base(t)
		{
			mThis = t;
		}

		public override Boolean? CanExecute(object x)
		{
			// d41 options are decided by the module for this item. The w81 cases below override
			// the base, and every other command goes to it.
			if (x is d41)
				return Module.a1((d41)x, mThis);

			if (x is w81)
			{
				switch ((w81)x)
				{
					case w81.CopySubproject:
					case w81.CloneTemplate:
					case w81.CloneSubproject:
						return false;
					case w81.DefineBspVarSet:
						return true;
					case w81.ExportBspVarSet:
						{
							if (mThis == null)
								return false;
							// Export needs a non-null f1 for which kz1.a is true.
							if (!(((wl3)mThis).f1 != null && kz1.a(((wl3)mThis).f1)))
								return false;
							return true;
						}
					case w81.SetAsDefaultForeground:
						return true;
				}
			}

			return base.CanExecute(x);
		}

		public override void Execute(ni1 torun, object commandObject)
		{
			if (commandObject is d41)
			{
				// d41 options return early, but handled w81 commands still go on to base.Execute
				// after their own action.
				var configureOption = (d41)commandObject;
				((BindingContext)(object)this.mThis.d1).e1(configureOption, mThis);
				return;
			}
			else if (commandObject is w81)
			{
				switch ((w81)commandObject)
				{
					case w81.DefineBspVarSet:
						Module.v(((wl3)this.mThis).f1.b.name);
						break;
					case w81.ExportBspVarSet:
						var bspTarget = ((object)((wl3)mThis)?.f1?.g1 as n02)?.d;
						if (bspTarget != null)
							Module.g(new ProjectNode[] { bspTarget }, false);
						break;
					case w81.SetAsDefaultForeground:
						Module.l.f(((wl3)this.mThis).f1);
						break;
				}
			}
			// Reached for every w81 command, whether or not the switch above handled it.
			base.Execute(torun, commandObject);
		}
	}
}

class EspIdfProjectItem : ProjectItem2, tf
{
	ProjectItem2 mCSVTarget;
	EspIdfTargetInfo Input;

	/// <summary>
	/// The base is built from MainTarget, which must be present, and mCSVTarget wraps MainComponent
	/// as a separate node.
	/// </summary>
	public EspIdfProjectItem(BindingContext m, EspIdfTargetInfo pkg)
	  : base(m, pkg.MainTarget ?? throw new System.Exception("Missing main ESP-IDF target"), false)
	{
		this.mCSVTarget = new ProjectItem2(m, pkg.MainComponent, false);
		this.b2 = true;
		Input = pkg;
		this.l2 = ProjectHost.ImageIndex.Espressif;
		Assign(pkg);
	}

	public override bool IsDefaultEntry 
	{ 
		get { return true; } 
	}

	public override string RelatedPath
	{
		get { return this.m2; }
	}

	public override void Rename(string newlabel)
	{
		((cu2)(object)d1.w2).d(newlabel);
		this.m1 = newlabel;
	}

	public override y52 ConfigurationOptions
	{
		get
		{
			return new y52(d1.j_2);
		}
	}

	/// <summary>
	/// i-- keeps the loop from skipping the page after a removed one. The d1.a3() pages are then
	/// put first.
	/// </summary>
	protected override void CollectPropertyPages(List<r03> pages)
	{
		base.CollectPropertyPages(pages);

		for (int i = 0; i < pages.Count; i++)
		{
			if (pages[i].a is wl3.TargetDebugSettingsObject)
				pages.RemoveAt(i--);
		}

		pages.InsertRange(0, d1.a3());
	}

	public override bool Assign(object value)
	{
		EspIdfTargetInfo target = value as EspIdfTargetInfo;
		if (target == null)
			return false;

		// Input is replaced before the checks, so even an info rejected for a missing l or c
		// becomes the stored input.
		Input = target;
		if (target.l == null || target.c == null)
			return false;

		// Short-circuits: if mCSVTarget rejects c, the base is never assigned.
		if (!mCSVTarget.Assign(target.c) || !base.Assign(target.l))
			return false;

		// Replaces the label that base.Assign derived.
		this.m1 = j8.j(target.l.b.name);
		return true;
	}

	/// <summary>
	/// SINGLE_APP wins over TWO_OTA, and Custom is used when neither flag is set or present. A
	/// relative custom filename resolves against package.h. A preset, such as
	/// "partitions_two_ota.csv" with TwoOta, resolves under package.i\components\partition_table.
	/// Failures are logged and null is returned, so no partition table child appears.
	/// </summary>
	FileItem GetPartitionTableDefinition()
	{
		try
		{
			var package = ((BindingContext)(object)d1).y;
			var v = package?.g ?? throw new System.Exception("Missing SDKConfig values");
			var def = new FileItem()
			{
				c = v.TryGetValue("PARTITION_TABLE_FILENAME")?.f(),
				b = (int?)v.TryGetValue("PARTITION_TABLE_OFFSET")?.h()
			};

			if (v.TryGetValue("PARTITION_TABLE_SINGLE_APP")?.b ?? false)
				def.a = OtaMode.SingleFactory;
			else if (v.TryGetValue("PARTITION_TABLE_TWO_OTA")?.b ?? false)
				def.a = OtaMode.TwoOta;
			else
				def.a = OtaMode.Custom;

			if (def.c != null && !Path.IsPathRooted(def.c))
			{
				if (def.a == OtaMode.Custom)
					def.c = Path.Combine(package.h, def.c);
				else
					def.c = u62.g(new string[] { package.i, "components", "partition_table", def.c });
			}

			return def;
		}
		catch (Exception ex)
		{
			ra2.d.p(ex, "failed to create partition table object");
			return null;
		}
	}

	protected override void DefineEmbeddedResources(ref IEnumerable<Target> addTo)
	{
		base.DefineEmbeddedResources(ref addTo);

		// Replaces rather than extends the list from the base call. The order is Input.e, Input.k,
		// the CSV target's children, the partition table definition, Input.o and then d1.t3(),
		// with nulls removed.
		addTo = new Target[] { Input.e, Input.k }.Concat(mCSVTarget.z(false)).Concat(new Target[] { GetPartitionTableDefinition(), Input.o })
			.Concat(d1.t3())
			.WhereNotNull();
	}

	public void SetEspressifIcon(bool show)
	{
		l2 = show ? ProjectHost.ImageIndex.EspressifExpanded : ProjectHost.ImageIndex.Espressif;
	}

	protected override wl3.atv CreateTargetObject()
	{
		return new EspCommands(this);
	}

	protected class EspCommands : ProjectItem2.TargetCommands
	{
		readonly EspIdfProjectItem mEsp;

		public EspCommands(EspIdfProjectItem t) :base(t)
		{
			this.mEsp = t;
		}

		/// <summary>
		/// Availability follows cdh.c_10.d. UnhandledWarning needs Error, the info and esptool
		/// commands need anything but Error, and DownloadESPIDFFirmware needs Message. d41 options
		/// are checked without an item.
		/// </summary>
		public override Boolean? CanExecute(object x)
		{
			if (x is w81)
			{
				switch ((w81)x)
				{
					case w81.UnhandledWarning:
						return cdh.c_10.d == i11.Error;
					case w81.DownloadESPIDFFirmwareExplicitly:
						return true;
					case w81.UnhandledInfoMessage:
					case w81.StartEspTool:
					case w81.StartEspToolAlternate:
						return cdh.c_10.d != i11.Error;
					case w81.DownloadESPIDFFirmware:
						return cdh.c_10.d == i11.Message;
				}
			}
			else if (x is d41)
				return ((BindingContext)(object)mEsp.d1).a1((d41)x, null);

			return base.CanExecute(x);
		}

		/// <summary>
		/// Unlike the base handler, commands handled here return without calling base.Execute. Only
		/// unhandled w81 commands and other objects reach it.
		/// </summary>
		public override void Execute(ni1 torun, object commandObject)
		{
			if (commandObject is w81)
			{
				var command = (w81)commandObject;
				switch (command)
				{
					case w81.UnhandledWarning:
						cdh.b3();
						return;
					case w81.UnhandledInfoMessage:
						cdh.i4(ProjectBase.o7.Info, 0);
						return;
					case w81.DownloadESPIDFFirmware:
						cdh.i4(ProjectBase.o7.Warning, 0);
						return;
					case w81.ValidateFlashOffsetCollisions:
						cdh.w2.z2(((wl3)mEsp.mCSVTarget).f1);
						return;
					case w81.DownloadESPIDFFirmwareExplicitly:
						// The object returned by d3, if any, is disposed at once.
						df.k1.j_2?.d3(kg.Default, true)?.Dispose();
						return;
					case w81.StartEspTool:
					case w81.StartEspToolAlternate:
						cdh.s(command == w81.StartEspToolAlternate, null);
						return;
				}
			}
			else if (commandObject is d41)
			{
				d41 t = (d41)commandObject;
				((BindingContext)(object)mEsp.d1).e1(t, null);
				return;
			}

			base.Execute(torun, commandObject);
		}
	}
}
