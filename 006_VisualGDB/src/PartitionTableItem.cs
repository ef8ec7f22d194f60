/*
 * Shows the project's partition table as a tree node whose children come from a PartitionTable
 * parsed from the configured CSV. Refresh rebuilds that model, moves the Changed subscription onto
 * it, and on any failure falls back to a single error child. Later edits to the model update the
 * children through that event. Layout and table offset live as sdkconfig options, written through
 * SetKConfigValue and then committed. Adding an entry first requires a custom layout: the current
 * CSV is copied into the project directory and the config is pointed at it, then a CSV line is
 * written and the table is refreshed.
 */
using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;
using System;
using System.IO;
using System.Linq;
using VisualGDB.ProjectEngine;
using VisualGDB.WPF.Embedded;
using MeldeTia.Tools;

partial class PartitionTableItem : ProjectItemNode
{
	readonly EspIdfCMakeSubsystem _PartitionTableProject;
	/// <summary>The CSV file name ESP-IDF uses for a custom partition table when none is configured.</summary>
	const string DefaultCustomFilename = "partitions.csv";
	/// <summary>
	/// The currently parsed table. Every Refresh replaces it, and the Changed handler reacts only
	/// to this instance.
	/// </summary>
	PartitionTable Info;

	public PartitionTableInfo TableSource {	get; private set; }
	public PartitionTableItem(EspIdfCMakeSubsystem project, PartitionTableInfo table) : base(project, true)
	{
		_PartitionTableProject = project;
		MatchesSource(table);
		ShortName = "Partition Table";
		Metadata = ProjectHost.ImageIndex.Table;
		Context = new PartitionTableCommands(this);
	}

	public override bool MatchesSource(object target)
	{
		var ct = target as PartitionTableInfo;
		if (ct == null)
			return false;

		this.TableSource = ct;
		// The path is constant, unlike partition nodes, whose path carries their index.
		ItemPath = new FilePath("esp-idf://partitions");
		Refresh();
		return true;
	}

	/// <summary>
	/// No exception escapes: an unknown CSV path, a missing file or a parse failure replaces the
	/// children with a LoadFailedItem.
	/// </summary>
	void Refresh()
	{
		try
		{
			string part_table_csv = TableSource.a;
			if (part_table_csv == null)
				throw new Exception("Partition table CSV file is unknown");
			if (!File.Exists(part_table_csv))
				throw new FileNotFoundException(part_table_csv + " does not exist");
			// Without a loaded model, the placeholder directory keeps Path.Combine from receiving
			// null, but the resulting binary path does not name a real build.
			string bin_file = Path.Combine(_PartitionTableProject.ProjectModel?.BuildDirectory ?? "Unknown build directory", "partition_table\\partition-table.bin");
			// lines is null when OpenFile returns null, and that null goes on to the
			// PartitionTable constructor.
			string[] lines = HostHelpers.AppServices.ProjectRegistry.OpenFile(part_table_csv, -1, -1, ExportFlags.c)?.ListNames();
			// Detaches from the old table before replacing it, so events from the discarded table
			// stop updating the children.
			if (Info != null)
				Info.Changed -= Info_Changed;
			// The third argument is true only for the Custom layout.
			Info = new PartitionTable(part_table_csv, bin_file, TableSource.c == OtaMode.Custom, lines);
			Info.Changed += Info_Changed;
			UpdateChildren(Info.Partitions);
		}
		catch (Exception ex)
		{
			SetSingleChild(new LoadFailedItem(ex));
		}
	}

	private void Info_Changed(PartitionTable obj)
	{
		// Reference comparison ignores Changed events from any other table instance.
		if ((object)obj == Info)
			UpdateChildren(Info.Partitions);
	}

	/// <summary>
	/// Throws when no sdkconfig values are loaded. The commit is skipped unless requested, so
	/// several options can be written and then committed together.
	/// </summary>
	void SetKConfigValue(string option, KConfigValue value, bool commit = false)
	{
		var vals = _PartitionTableProject.ProjectModel.SDKConfig;
		if (vals == null)
			throw new Exception("Missing SDKConfig values");
		vals.SetValue(option, value);
		if (commit)
			Commit();
	}
	void Commit()
	{
		_PartitionTableProject.ProjectModel.SDKConfig?.CommitChanges();
	}
	void SetBoolKConfigValue(string option, bool value)
	{
		SetKConfigValue(option, KConfigValue.Create(value));
	}
	/// <summary>
	/// Writes all three layout options so that at most one is true. An OtaMode other than these
	/// three leaves all of them false.
	/// </summary>
	void SetLayoutValue(OtaMode newValue)
	{
		SetBoolKConfigValue("PARTITION_TABLE_SINGLE_APP", newValue == OtaMode.SingleFactory);
		SetBoolKConfigValue("PARTITION_TABLE_TWO_OTA", newValue == OtaMode.TwoOta);
		SetBoolKConfigValue("PARTITION_TABLE_CUSTOM", newValue == OtaMode.Custom);
	}


	public override BrowseObjectBase Validate()
	{
		var obj = new ItemSet(new BrowseObject(this), Label, "Partition Table Properties");
		return obj;
	}

	/// <summary>
	/// Refuses read-only tables. Otherwise it writes the new entry's CSV line, registers a SPIFFS
	/// image from dataFile when one is given, saves all documents, and reloads the table.
	/// </summary>
	private void AddEntry(PartitionTable.CsvPartitionEntry info, string dataFile, bool autoProgram)
	{
		if (!Info.IsWritable)
			throw new PartitionTable.NotEditableException();

		IKeyValueStore text = HostHelpers.AppServices.ProjectRegistry.OpenFile(this.TableSource.a, -1, -1, ExportFlags.d);
		text.SetValueAt(-1, info.ToCsv());

		if (dataFile != null)
		{
			_PartitionTableProject.ProjectModelCache.CreateSpiffsImage(info.Name, dataFile, autoProgram);
		}
		HostHelpers.AppServices.ProjectRegistry.SaveAllDocuments();

		Refresh();
	}

	/// <summary>
	/// Copies the current CSV into the project directory under the configured custom filename,
	/// falling back to partitions.csv. It asks before overwriting an existing file; if the user
	/// declines, the existing file is kept and still becomes the source. It then selects the Custom
	/// layout, sets both filename options, commits, and reloads the code model.
	/// </summary>
	void ConvertToCustomPartitionTable()
	{
		if (!File.Exists(TableSource.a))
			throw new Exception("Could not locate the existing CSV file (" + TableSource.a + ")");
		string filename = _PartitionTableProject.ProjectModel?.SDKConfig?.TryGetValue("PARTITION_TABLE_CUSTOM_FILENAME")?.StringValue ?? DefaultCustomFilename;
		string newPath = Path.Combine(_PartitionTableProject.ProjectModel.ProjectDirectory, filename);
		if (!File.Exists(newPath) || MessageDialogs.AskYesNo("Overwrite " + filename + "?", new object[0]))
		{
			File.Copy(TableSource.a, newPath, true);
		}
		TableSource.a = newPath;
		SetLayoutValue(OtaMode.Custom);
		SetKConfigValue("PARTITION_TABLE_CUSTOM_FILENAME", KConfigValue.Create(filename));
		SetKConfigValue("PARTITION_TABLE_FILENAME", KConfigValue.Create(filename));
		Commit();
		_PartitionTableProject.ReloadCodeModel(false);
	}

	/// <summary>
	/// Does nothing when the layout is already custom. A refused prompt throws
	/// OperationCanceledException, so the calling command stops before adding anything.
	/// </summary>
	void RequestCustomLayout()
	{
		if (TableSource.c == OtaMode.Custom)
			return;
		if (!MessageDialogs.AskYesNo("Editing partitions requires switching to a per-project partition table layout. Proceed?", new object[0]))
			throw new OperationCanceledException();
		ConvertToCustomPartitionTable();
	}

	public void Reload()
	{
		Refresh();
	}

	/// <summary>
	/// Keeps the load exception so that Validate2 can show it on demand.
	/// </summary>
	internal class LoadFailedItem : ProjectTreeNode.ErrorNodeBase
	{
		readonly Exception _Error;

		public LoadFailedItem(Exception error) : base(null, "Load failed")
		{
			_Error = error;
		}

		public override OptionalInt Metadata
		{
			get
			{
				return OptionalInt.FromInt(2);
			}
		}

		public override bool Validate2()
		{
			MessageDialogs.HandleException(_Error);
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
		/// Writes and commits the sdkconfig options before updating TableSource, so a failed write
		/// leaves the shown layout unchanged.
		/// </summary>
		public OtaMode Layout
		{
			get
			{
				return _Item.TableSource.c;
			}
			set
			{
				_Item.SetLayoutValue(value);
				_Item.Commit();
				_Item.TableSource.c = value;
			}
		}

		[PropertyDisplay("Offset in FLASH", null)]
		public string Offset
		{
			get
			{
				// Formats as hex with at least four digits; for example, 32768 gives 0x8000.
				if (_Item.TableSource.b.HasValue)
					return string.Format("0x{0:x4}", _Item.TableSource.b.Value);
				else return "Unknown";
			}
			set
			{
				// Throws on unparsable text. Otherwise it writes the value to sdkconfig as hex,
				// commits at once, and then caches it in TableSource.
				ulong offset = SizeFormatter.ParseNumber(value) ?? throw new Exception("Invalid value");
				_Item.SetKConfigValue("PARTITION_TABLE_OFFSET", new KConfigValue(string.Format("0x{0:x4}", offset)), true);
				_Item.TableSource.b = (int)offset;
			}
		}
	}

	private class PartitionTableCommands : CommandHandlerBase
	{
		readonly PartitionTableItem owner;

		public PartitionTableCommands(PartitionTableItem item)
		{
			owner = item;
		}

		public object CommandId
		{
			get
			{
				return global::CommandId.PartitionTableMenu;
			}
		}

		public void HandleCommand(CommandContext targetWindow, object uiArguments)
		{
			if (!(uiArguments is global::CommandId))
				return;

			switch ((global::CommandId)uiArguments)
			{
				case global::CommandId.BuildPartitionTable:
					// Builds only the target named partition_table_bin. If that target is missing,
					// it throws instead of building anything.
					owner._PartitionTableProject.RunBuild(owner._PartitionTableProject.AllTargets.FirstOrDefault(t => t.Info.name == "partition_table_bin") ?? throw new Exception("No 'partition_table_bin' target."), VirtualProjectBuildType.Build, false, false, false);
					return;
				case global::CommandId.Refresh:
					owner.Refresh();
					return;
				case global::CommandId.ConvertToCustomPartitionTable:
					owner.ConvertToCustomPartitionTable();
					MessageDialogs.ShowInfo("The project has been switched to a custom partition table layout. You can now add entries via the context menu in Solution Explorer.", new object[0]);
					return;
				case global::CommandId.OpenPartitionTableFile:
					HostHelpers.AppServices.ProjectRegistry.OpenFile(owner.TableSource.a, -1, -1, ExportFlags.b);
					return;
				case global::CommandId.AddPartition:
					// Both add commands ensure a custom layout first; a declined prompt throws and
					// nothing is added.
					owner.RequestCustomLayout();
					var entry = NewIDFPartitionWindow.Run();
					owner.AddEntry(entry, null, false);
					return;
				case global::CommandId.AddSpiffsPartition:
					owner.RequestCustomLayout();
					string pth = owner._PartitionTableProject.ProjectModel?.ProjectDirectory;
					if (pth == null)
						throw new Exception("Unknown source directory");
					var dlg = NewSPIFFSPartitionWindow.Run(pth);
					// Passes the dialog's directory and auto-program choice on to
					// CreateSpiffsImage for the new entry.
					owner.AddEntry(dlg.ToEntry(), dlg.TargetDirectory, dlg.AutoProgram);
					return;
			}
		}

		public bool? QueryCommandState(object id)
		{
			if (id is global::CommandId)
			{
				switch ((global::CommandId)id)
				{
					case global::CommandId.BuildPartitionTable:
					case global::CommandId.Refresh:
					case global::CommandId.AddSpiffsPartition:
					case global::CommandId.AddPartition:
						return true;
					case global::CommandId.ConvertToCustomPartitionTable:
						// Convert is offered only while the layout is not custom, and Open File
						// only while it is.
						return owner.TableSource.c != OtaMode.Custom;
					case global::CommandId.OpenPartitionTableFile:
						return owner.TableSource.c == OtaMode.Custom;
				}
			}
			return null;
		}
	}
}
