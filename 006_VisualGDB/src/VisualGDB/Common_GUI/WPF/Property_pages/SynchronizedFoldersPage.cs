/*
 * Edits the SynchronizedDirectories of a LinuxProjectSubsystemSettings as a list of Row objects.
 * ImportSettings copies each folder into a row, so edits stay on the page until export. Selecting
 * a row shows its fields through Select. Edit writes each change to those fields into the selected
 * row and raises SettingsChanged. ExportSettings requires both folders on every row, points each
 * at the project's build machine, and stores the rows' folders as the new array. _Loading keeps
 * Select's own filling of the controls from counting as an edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// Folders kept in step between this computer and the build machine besides the main sources:
	/// each copies a local folder to a folder on the build machine (or back), when the project is
	/// loaded, built or debugged.
	/// </summary>
	internal class SynchronizedFoldersPage : UserControl, IWpfHost, IPropertyPage
	{
		/// <summary>
		/// A folder being edited.
		/// </summary>
		class Row
		{
			/// <summary>
			/// Always has a non-null TransferAction, set by ImportSettings or AddRow; Edit's
			/// changes rely on that.
			/// </summary>
			public SynchronizedDirectory Directory;
			public override string ToString()
			{
				var t = Directory.TransferAction;
				if (t == null)
					return "(empty)";
				// An incoming folder shows as remote -> local. A missing Extension counts as
				// outgoing and shows as local -> remote.
				return t.Extension?.Direction == AdvancedDirectoryTransferDirection.Incoming
					? t.RemoteDirectory + " -> " + t.LocalDirectory
					: t.LocalDirectory + " -> " + t.RemoteDirectory;
			}
		}

		/// <summary>
		/// The ListBox shows this list through ItemsSource. A List&lt;T&gt; raises no change
		/// notifications, so every add and remove goes through RefreshList.
		/// </summary>
		readonly List<Row> _Rows = new List<Row>();
		readonly ListBox _List = new ListBox { Height = 120 };
		readonly TextBox _Local = new TextBox();
		readonly TextBox _Remote = new TextBox();
		readonly CheckBox _Incoming = new CheckBox { Content = "Copy from the build machine to this computer", Margin = new Thickness(0, 6, 0, 0) };
		readonly CheckBox _OnLoad = new CheckBox { Content = "When the project is loaded", Margin = new Thickness(0, 4, 0, 0) };
		readonly CheckBox _OnBuild = new CheckBox { Content = "Before building", Margin = new Thickness(0, 2, 0, 0) };
		readonly CheckBox _OnDebug = new CheckBox { Content = "Before debugging", Margin = new Thickness(0, 2, 0, 0) };
		readonly StackPanel _Details = new StackPanel();
		/// <summary>
		/// The settings read at import. AddRow takes the build machine from it and still works when
		/// it is null.
		/// </summary>
		LinuxProjectSubsystemSettings _Settings;
		/// <summary>
		/// The row whose folder the detail controls show and edit; null disables the details.
		/// </summary>
		Row _Selected;
		bool _Loading;

		public SynchronizedFoldersPage()
		{
			var panel = new StackPanel { Margin = new Thickness(8) };
			panel.Children.Add(new TextBlock { Text = "Synchronized folders", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
			panel.Children.Add(_List);
			var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
			var add = new Button { Content = "Add", MinWidth = 70 };
			var remove = new Button { Content = "Remove", MinWidth = 70, Margin = new Thickness(4, 0, 0, 0) };
			add.Click += (s, e) => AddRow();
			remove.Click += (s, e) => RemoveRow();
			buttons.Children.Add(add);
			buttons.Children.Add(remove);
			panel.Children.Add(buttons);

			_Details.Children.Add(new TextBlock { Text = "Folder on this computer:" });
			_Details.Children.Add(_Local);
			_Details.Children.Add(new TextBlock { Text = "Folder on the build machine:", Margin = new Thickness(0, 6, 0, 0) });
			_Details.Children.Add(_Remote);
			_Details.Children.Add(_Incoming);
			_Details.Children.Add(new TextBlock { Text = "Synchronize:", Margin = new Thickness(0, 8, 0, 0) });
			_Details.Children.Add(_OnLoad);
			_Details.Children.Add(_OnBuild);
			_Details.Children.Add(_OnDebug);
			panel.Children.Add(_Details);
			Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

			_List.SelectionChanged += (s, e) => Select(_List.SelectedItem as Row);
			_Local.TextChanged += (s, e) => Edit(t => t.TransferAction.LocalDirectory = _Local.Text.Trim(), true);
			_Remote.TextChanged += (s, e) => Edit(t => t.TransferAction.RemoteDirectory = _Remote.Text.Trim(), true);
			_Incoming.Click += (s, e) => Edit(t =>
			{
				if (t.TransferAction.Extension == null)
					t.TransferAction.Extension = new SourceTransferAction.AdvancedDirectoryTransferSettings();
				t.TransferAction.Extension.Direction = _Incoming.IsChecked == true ? AdvancedDirectoryTransferDirection.Incoming : AdvancedDirectoryTransferDirection.Outgoing;
			}, true);
			// The triggers combine as flags; for example, load and debug checked give ProjectLoad
			// | Debug. The list text does not include triggers, so the list is not refreshed.
			RoutedEventHandler triggers = (s, e) => Edit(t => t.Triggers =
				(_OnLoad.IsChecked == true ? DirectorySyncTriggers.ProjectLoad : DirectorySyncTriggers.None) |
				(_OnBuild.IsChecked == true ? DirectorySyncTriggers.Build : DirectorySyncTriggers.None) |
				(_OnDebug.IsChecked == true ? DirectorySyncTriggers.Debug : DirectorySyncTriggers.None), false);
			_OnLoad.Click += triggers;
			_OnBuild.Click += triggers;
			_OnDebug.Click += triggers;
			Select(null);
		}

		public UIElement WPFControl => this;
		public System.Windows.Forms.Control Control => null;
		public AutoSizeKind AutoSizeMode => AutoSizeKind.GrowAndShrink;
		public event SettingsChangedHandler SettingsChanged;

		void Edit(Action<SynchronizedDirectory> change, bool refreshList)
		{
			// Skipped while Select fills the controls, so showing a row neither writes trimmed
			// text back nor raises SettingsChanged. With no selection there is nothing to change.
			if (_Loading || _Selected == null)
				return;
			change(_Selected.Directory);
			if (refreshList)
				_List.Items.Refresh();
			SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
		}

		void Select(Row row)
		{
			// _Selected is set before the controls change, and _Loading stays set while they do,
			// so Edit ignores the events that the filling raises.
			_Selected = row;
			var d = row?.Directory;
			try
			{
				_Loading = true;
				_Local.Text = d?.TransferAction?.LocalDirectory ?? "";
				_Remote.Text = d?.TransferAction?.RemoteDirectory ?? "";
				_Incoming.IsChecked = d?.TransferAction?.Extension?.Direction == AdvancedDirectoryTransferDirection.Incoming;
				_OnLoad.IsChecked = d?.HasTrigger(DirectorySyncTriggers.ProjectLoad) == true;
				_OnBuild.IsChecked = d?.HasTrigger(DirectorySyncTriggers.Build) == true;
				_OnDebug.IsChecked = d?.HasTrigger(DirectorySyncTriggers.Debug) == true;
			}
			finally
			{
				_Loading = false;
			}
			_Details.IsEnabled = row != null;
		}

		void AddRow()
		{
			// A new folder copies $(ProjectDir) before each build and gets a fresh UniqueID. Its
			// remote folder stays empty until typed, and ExportSettings rejects it until then.
			var row = new Row
			{
				Directory = new SynchronizedDirectory
				{
					TransferAction = new SourceTransferAction { RemoteHost = _Settings?.BuildHost, LocalDirectory = "$(ProjectDir)" },
					Triggers = DirectorySyncTriggers.Build,
					UniqueID = Guid.NewGuid().ToString(),
				}
			};
			_Rows.Add(row);
			RefreshList();
			// Selecting the row raises SelectionChanged, which calls Select to show the new row's
			// details.
			_List.SelectedItem = row;
			SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
		}

		void RemoveRow()
		{
			if (_Selected == null)
				return;
			_Rows.Remove(_Selected);
			RefreshList();
			Select(null);
			SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
		}

		void RefreshList()
		{
			_List.ItemsSource = null;
			// Assigning the same list again would not change the property, so setting null first
			// makes the ListBox rebuild its items.
			_List.ItemsSource = _Rows;
		}

		public void ImportSettings(object settingsObject, object pendingChanges)
		{
			_Settings = TypedCast.Cast<LinuxProjectSubsystemSettings>(settingsObject);
			_Rows.Clear();
			// A missing array counts as empty, and null entries are skipped.
			foreach (var directory in _Settings.SynchronizedDirectories ?? new SynchronizedDirectory[0])
			{
				if (directory == null)
					continue;
				// Copies are edited, so the settings change only when the page is exported.
				var transfer = (SourceTransferAction)directory.TransferAction?.ShallowClone() ?? new SourceTransferAction();
				// The Extension gets its own object, so changing Direction on the page does not
				// touch the imported settings. Its other fields are assigned as they are.
				if (directory.TransferAction?.Extension != null)
					transfer.Extension = new SourceTransferAction.AdvancedDirectoryTransferSettings
					{
						Direction = directory.TransferAction.Extension.Direction,
						FileNameRules = directory.TransferAction.Extension.FileNameRules,
						PathRules = directory.TransferAction.Extension.PathRules,
						SkipMountPoints = directory.TransferAction.Extension.SkipMountPoints,
						OverwriteTrigger = directory.TransferAction.Extension.OverwriteTrigger,
					};
				// Triggers and UniqueID carry over, so each exported folder keeps the identity of
				// the imported one.
				_Rows.Add(new Row { Directory = new SynchronizedDirectory { TransferAction = transfer, Triggers = directory.Triggers, UniqueID = directory.UniqueID } });
			}
			RefreshList();
			Select(null);
		}

		public void ExportSettings(object settingsObject, IProjectServiceHost host)
		{
			var settings = TypedCast.Cast<LinuxProjectSubsystemSettings>(settingsObject);
			foreach (var row in _Rows)
			{
				var t = row.Directory.TransferAction;
				// Checked for every row before the array is replaced, so a thrown export leaves
				// SynchronizedDirectories as it was.
				if (string.IsNullOrWhiteSpace(t?.LocalDirectory) || string.IsNullOrWhiteSpace(t.RemoteDirectory))
					throw new Exception("Every synchronized folder needs a folder on this computer and one on the build machine");
				// Folders follow the build machine of the project.
				t.RemoteHost = settings.BuildHost;
			}
			// With no rows, the settings store null rather than an empty array.
			settings.SynchronizedDirectories = _Rows.Count == 0 ? null : _Rows.Select(r => r.Directory).ToArray();
		}

		public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair ctx2)
		{
			return true;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			/// <summary>
			/// 0x180000 lies between the project settings page's 0x100000 and the raw terminal
			/// page's 0x2C0000.
			/// </summary>
			public int SortOrder => 0x180000;
			public System.Drawing.Image Icon => Properties.Resources.syncfolder32;
			public string Title => "Synchronized folders";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new SynchronizedFoldersPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
