/*
 * Edits a SourceTransferAction, the directory synchronization step of a custom action list. A new
 * Action property value is spread into flat, bindable fields on ControllerImpl. Any field change
 * rebuilds a new action from those fields and writes it back, with a shared guard stopping the
 * echo. The controller has a simple view (file masks plus a subfolder mode) and an advanced view
 * (file-name and path rule lists), and the rebuilt action carries only the settings of the current
 * view. Button handlers open a subdirectory picker and run the transfer at once through a
 * connection to the project's default remote host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ManagedLibSSH2.QuickSync;
using VelmeNex.WPF.Basics;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using VelmeNex.WPF.FilesAndLists;
using System.Windows;
using System.Windows.Controls;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF.CustomActions
{
	/// <summary>
	/// Interaction logic for DirectoryTransferActionEditor.xaml
	/// </summary>
	public partial class DirectoryTransferActionEditor : UserControl
	{
		public static readonly DependencyProperty ActionProperty = DependencyProperty.Register
			("Action", typeof(SourceTransferAction), typeof(DirectoryTransferActionEditor));
		/// <summary>
		/// These display switches default to true, while ShowRemoteHostSelector defaults to false.
		/// </summary>
		public static readonly DependencyProperty ShowRunNowButtonProperty = DependencyProperty.Register
			("ShowRunNowButton", typeof(bool), typeof(DirectoryTransferActionEditor), new PropertyMetadata(true));
		public static readonly DependencyProperty ShowProjectDirectoryCheckboxProperty = DependencyProperty.Register
			("ShowProjectDirectoryCheckbox", typeof(bool), typeof(DirectoryTransferActionEditor), new PropertyMetadata(true));
		public static readonly DependencyProperty AllowChangingDirectionProperty = DependencyProperty.Register
			("AllowChangingDirection", typeof(bool), typeof(DirectoryTransferActionEditor), new PropertyMetadata(true));
		public static readonly DependencyProperty ShowRemoteHostSelectorProperty = DependencyProperty.Register("ShowRemoteHostSelector", typeof(bool), typeof(DirectoryTransferActionEditor), new PropertyMetadata(false));

		public DirectoryTransferActionEditor()
		{
			Controller = new ControllerImpl();
			Controller.PropertyChanged += Controller_PropertyChanged;

			InitializeComponent();
			Loaded += DirectoryTransferActionEditor_Loaded;
		}

		/// <summary>
		/// The same key is passed on load and on each remote host change, so later calls replace
		/// the resources that earlier calls applied.
		/// </summary>
		const string FSAccessorKey = "DirectoryTransferActionTarget";

		void DirectoryTransferActionEditor_Loaded(object sender, RoutedEventArgs e)
		{
			// On load the build machine shortcut is applied whatever host the action names; a
			// later RemoteHost change in the controller reapplies resources.
			RemoteFSAccessor.ApplyHostResources(this, RemoteHostSettings.BuildMachineShortcut, FSAccessorKey);
		}

		public SourceTransferAction Action
		{
			get { return (SourceTransferAction)GetValue(ActionProperty); }
			set { SetValue(ActionProperty, value); }
		}

		public bool ShowRunNowButton
		{
			get { return (bool)GetValue(ShowRunNowButtonProperty); }
			set { SetValue(ShowRunNowButtonProperty, value); }
		}

		public bool ShowProjectDirectoryCheckbox
		{
			get { return (bool)GetValue(ShowProjectDirectoryCheckboxProperty); }
			set { SetValue(ShowProjectDirectoryCheckboxProperty, value); }
		}

		public bool AllowChangingDirection
		{
			get { return (bool)GetValue(AllowChangingDirectionProperty); }
			set { SetValue(AllowChangingDirectionProperty, value); }
		}

		public bool ShowRemoteHostSelector
		{
			get { return (bool)GetValue(ShowRemoteHostSelectorProperty); }
			set { SetValue(ShowRemoteHostSelectorProperty, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			if (e.Property == ActionProperty)
			{
				using (var scope = _Sync.Enter())
				{
					if (!scope.Entered)
						return;

					// A null or non-SourceTransferAction value makes the controller load
					// SourceTransferAction.CreateDefault().
					Controller.Action = e.NewValue as SourceTransferAction;
				}
			}
		}
		readonly ReentrancyGuard _Sync = new ReentrancyGuard();

		void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			using (var scope = _Sync.Enter())
			{
				if (!scope.Entered)
					return;

				switch (e.PropertyName)
				{
					// A change to UseProjectDirectory alone does not write the action back,
					// because that flag is not stored in the action. When it is set to true,
					// LocalPath is assigned first, and that notification performs the write-back.
					case nameof(ControllerImpl.UseProjectDirectory):
						return;

					case nameof(ControllerImpl.RemoteHost):
						// With the host selector hidden, the build machine shortcut is used even
						// if the action names another host.
						if(ShowRemoteHostSelector)
							RemoteFSAccessor.ApplyHostResources(this, Controller.RemoteHost, FSAccessorKey);
						else
							RemoteFSAccessor.ApplyHostResources(this, RemoteHostSettings.BuildMachineShortcut, FSAccessorKey);
						break;
				}


				BindingTarget.SetValueOrBind(this, ActionProperty, Controller.Action, SetValueOptions.Current);
			}
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// The simple view turns this into the action's fields: All sets IncludeSubdirectories with
		/// no selected list, None clears IncludeSubdirectories, and Specific sets it with the
		/// listed folders.
		/// </summary>
		public enum SubfolderMode
		{
			All,
			None,
			Specific
		}

		void BasicListEditor_EditValue(object sender, BasicListEditor.EditListEventArgs e)
		{
			try
			{
				// The list text is ';'-separated: "src;inc" gives ["src", "inc"], and empty text
				// gives an empty array.
				string[] subdirs = new string[0];
				if (!string.IsNullOrEmpty(e.Text))
					subdirs = e.Text.Split(';');
				if (Controller.EditSubdirectories(ref subdirs, TryFindResource("DravidorProjectContextProvider") as IProjectContextSource))
				{
					// The picker result decides the mode: null selects All and an empty array
					// selects None. In both cases e.Text is left as it was. Any other result is
					// written back as ';'-joined text.
					if (subdirs == null)
						Controller.SubfolderMode = SubfolderMode.All;
					else if (subdirs.Length == 0)
						Controller.SubfolderMode = SubfolderMode.None;
					else
						e.Text = string.Join(";", subdirs ?? new string[0]);
				}
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		void ShowExceptionList_Click(object sender, RoutedEventArgs e)
		{
			// Each ';'-separated setting entry goes on its own line, indented by four spaces. A
			// null setting is treated as empty and shows as one blank line.
			var files = string.Join("\n", (HostHelpers.AppServices.AppSettings.Common.Files.NonUploadableFiles ?? "").Split(';').ArraySelect((string f) => "    " + f));
			var dirs = string.Join("\n", (HostHelpers.AppServices.AppSettings.Common.Files.NonUploadableDirectories ?? "").Split(';').ArraySelect((string f) => "    " + f));

			MessageDialogs.ShowInfo("The following files will be skipped:\n" + files + "\nThe following directories will be skipped:\n" + dirs + "\n\nUse Tools->Options->VisualKernel to configure.", new object[0]);
		}

		void ShowHelp_Click(object sender, RoutedEventArgs e)
		{
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.UsingVisualGDB);
		}

		void RunNow_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The transfer needs a project context both to expand variables in the action and
				// to supply the target host and the sync cache. The session is disposed once the
				// synchronization call returns.
				var ctx = TryFindResource("DravidorProjectContextProvider") as IProjectContextSource;
				var mrc = ctx?.GetMostRecentProjectContext();
				if(mrc == null)
					throw new Exception("Missing project context");

				using (var session = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(mrc.DefaultRemoteHost, AccessFlags8.None, null))
				{
					session.SyncDirectories(new[] { mrc.CommandTransformer.ExpandVariables(Controller.Action).ToQuickSyncRequest(null) }, null, "Synchronizing directory", mrc.SyncCache, true);
				}
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			bool _IsIncoming;
			public bool IsIncoming
			{
				get { return _IsIncoming; }
				// SyncModes depends on direction, so its notification is raised here as well.
				set { _IsIncoming = value; OnPropertyChanged(nameof(IsIncoming)); OnPropertyChanged(nameof(SyncModes)); }
			}

			bool _UseProjectDirectory;
			public bool UseProjectDirectory
			{
				get { return _UseProjectDirectory; }
				set
				{
					// Setting true overwrites LocalPath with the project directory macro. Setting
					// false leaves LocalPath as it is.
					_UseProjectDirectory = value;
					if (value)
						LocalPath = "$(ProjectDir)";
					OnPropertyChanged(nameof(UseProjectDirectory));
				}
			}

			private string _LocalPath;

			public string LocalPath
			{
				get { return _LocalPath; }
				set { _LocalPath = value; OnPropertyChanged(nameof(LocalPath)); }
			}

			private SubfolderMode _SubfolderMode;

			public SubfolderMode SubfolderMode
			{
				get { return _SubfolderMode; }
				set { _SubfolderMode = value; OnPropertyChanged(nameof(SubfolderMode)); }
			}

			private string _RemotePath;

			public string RemotePath
			{
				get { return _RemotePath; }
				set { _RemotePath = value; OnPropertyChanged(nameof(RemotePath)); }
			}

			private string[] _FileMasks;

			public string[] FileMasks
			{
				get { return _FileMasks; }
				set { _FileMasks = value; OnPropertyChanged(nameof(FileMasks)); }
			}

			private string[] _FileRules;

			public string[] FileRules
			{
				get { return _FileRules; }
				set { _FileRules = value; OnPropertyChanged(nameof(FileRules)); }
			}

			private string[] _FolderRules;

			public string[] FolderRules
			{
				get { return _FolderRules; }
				set { _FolderRules = value; OnPropertyChanged(nameof(FolderRules)); }
			}

			private string _SpecificSubfolders;

			public string SpecificSubfolders
			{
				get { return _SpecificSubfolders; }
				set { _SpecificSubfolders = value; OnPropertyChanged(nameof(SpecificSubfolders)); }
			}

			private bool _ApplyGlobalExceptionList;
			public bool ApplyGlobalExceptionList { get { return _ApplyGlobalExceptionList; } set { _ApplyGlobalExceptionList = value; OnPropertyChanged(nameof(ApplyGlobalExceptionList)); } }

			private bool _DeleteMissingFiles;
			public bool DeleteMissingFiles { get { return _DeleteMissingFiles; } set { _DeleteMissingFiles = value; OnPropertyChanged(nameof(DeleteMissingFiles)); } }

			private bool _SkipMountPoints;
			public bool SkipMountPoints { get { return _SkipMountPoints; } set { _SkipMountPoints = value; OnPropertyChanged(nameof(SkipMountPoints)); } }

			private QuickSyncOverwriteTrigger _SyncMode;
			public QuickSyncOverwriteTrigger SyncMode { get { return _SyncMode; } set { _SyncMode = value; OnPropertyChanged(nameof(SyncMode)); } }

			/// <summary>
			/// Incoming transfers do not offer LocalCache. A new array is returned on each read.
			/// </summary>
			public QuickSyncOverwriteTrigger[] SyncModes
			{
				get
				{
					if (IsIncoming)
						return new[] { QuickSyncOverwriteTrigger.Always, QuickSyncOverwriteTrigger.OnlyIfMissing, QuickSyncOverwriteTrigger.Stat };
					else
						return new[] { QuickSyncOverwriteTrigger.Always, QuickSyncOverwriteTrigger.OnlyIfMissing, QuickSyncOverwriteTrigger.Stat, QuickSyncOverwriteTrigger.LocalCache };
				}
			}
		
			private bool _AdvancedView;
			public bool AdvancedView
			{
				get => _AdvancedView; set
				{
					// Assigning the current value returns early and raises no notification.
					if (value == _AdvancedView)
						return;

					if (value)
					{
						// _AdvancedView is still false here, so Action is built from the
						// simple-view fields. The rule lists are then seeded from those fields,
						// with ApplyGlobalExclusionList cleared on this copy before it is
						// converted to a request. Switching back to the simple view leaves both
						// rule lists untouched.
						var requestedAction = Action;
						requestedAction.ApplyGlobalExclusionList = false;
						var request = requestedAction.ToQuickSyncRequest(null);
						FileRules = request.Excludes.ArraySelect(f => f.ToString());
						FolderRules = request.Includes.ArraySelect(f => f.ToString());
					}

					_AdvancedView = value;
					OnPropertyChanged(nameof(AdvancedView));
				}
			}

			public ControllerImpl()
			{
				// Loading the default action fills every field, so the getter never works from
				// unset state.
				Action = SourceTransferAction.CreateDefault();
			}

			public SourceTransferAction Action
			{
				get
				{
					// Each read builds a new action. UseProjectDirectory is not stored; only the
					// LocalPath text it produced is kept.
					var action = new SourceTransferAction
					{
						RemoteDirectory = RemotePath,
						LocalDirectory = LocalPath,
						RemoteHost = _RemoteHost,
						ApplyGlobalExclusionList = ApplyGlobalExceptionList,
						DeleteDisappearedFiles = DeleteMissingFiles,

						Extension = new SourceTransferAction.AdvancedDirectoryTransferSettings
						{
							Direction = OriginalDirection,
							OverwriteTrigger = SyncMode,
							SkipMountPoints = SkipMountPoints
						}
					};
					// The two views are exclusive. Advanced actions carry only the rule lists, and
					// simple actions carry only the file masks and subfolder settings.
					if (AdvancedView)
					{
						action.Extension.FileNameRules = FileRules.ArraySelect<string, SavedQuickSyncFilter>(s => new SavedQuickSyncFilter(s));
						action.Extension.PathRules = FolderRules.ArraySelect<string, SavedQuickSyncFilter>(s => new SavedQuickSyncFilter(s));
					}
					else
					{
						action.FileMasks = FileMasks?.ToList();

						switch (SubfolderMode)
						{
							case SubfolderMode.All:
								action.IncludeSubdirectories = true;
								action.SelectedDirectories = null;
								break;

							case SubfolderMode.None:
								action.IncludeSubdirectories = false;
								action.SelectedDirectories = null;
								break;

							case SubfolderMode.Specific:
								action.IncludeSubdirectories = true;
								// With Specific mode and empty text, the list is empty rather than
								// null.
								action.SelectedDirectories = !string.IsNullOrEmpty(SpecificSubfolders) ? SpecificSubfolders.Split(';').ToList() : new List<string>();
								break;
						}
					}

					// This runs last, so it sees the Extension settings as they were filled in
					// above.
					action.SetBackwardCompatibilityFields(action.Extension);
					return action;
				}
				set
				{
					// _RemoteHost is assigned directly, so loading an action raises no RemoteHost
					// notification and the host resources stay as they were. The other fields are
					// assigned one at a time, and each raises its own notification.
					var action = value ?? SourceTransferAction.CreateDefault();
					var ext = action.ProvideExtension();
					_RemoteHost = action.RemoteHost;
					OriginalDirection = ext.Direction;
					SyncMode = ext.OverwriteTrigger;
					SkipMountPoints = ext.SkipMountPoints;
					RemotePath = action.RemoteDirectory;
					LocalPath = action.LocalDirectory;
					// Only an exact match of "$(ProjectDir)" ticks the checkbox. Setting it to
					// true then reassigns the same LocalPath.
					UseProjectDirectory = LocalPath == "$(ProjectDir)";
					ApplyGlobalExceptionList = action.ApplyGlobalExclusionList;
					DeleteMissingFiles = action.DeleteDisappearedFiles;
					
					// Either rule list being non-null selects the advanced view. If the view was
					// simple, setting AdvancedView seeds the rules from the partly loaded fields,
					// and the next two lines overwrite them. FileMasks and the subfolder fields
					// keep their previous values on this path.
					if (ext.FileNameRules != null || ext.PathRules != null)
					{
						AdvancedView = true;
						FileRules = ext.FileNameRules.ArraySelect(r => r.ToString());
						FolderRules = ext.PathRules.ArraySelect(r => r.ToString());
						return;
					}

					AdvancedView = false;
					FileMasks = action.FileMasks?.ToArray();

					if (action.IncludeSubdirectories)
					{
						// With subdirectories included, a null or empty selection means All. For
						// example, ["a", "b"] gives Specific with the text "a;b".
						if (action.SelectedDirectories.IsNullOrEmpty())
							SubfolderMode = SubfolderMode.All;
						else
							SubfolderMode = SubfolderMode.Specific;
						SpecificSubfolders = action.SelectedDirectories.IsNullOrEmpty() ? "" : string.Join(";", action.SelectedDirectories.ToArray());
					}
					else
						SubfolderMode = SubfolderMode.None;
				}
			}

			private RemoteHostSettings _RemoteHost;
			public RemoteHostSettings RemoteHost
			{
				get { return _RemoteHost; }
				set
				{
					_RemoteHost = value;
					OnPropertyChanged(nameof(RemoteHost));
				}
			}

			/// <summary>
			/// No backing field is kept. Incoming sets IsIncoming, and any other value reads back
			/// as Outgoing.
			/// </summary>
			public AdvancedDirectoryTransferDirection OriginalDirection
			{
				get
				{
					return IsIncoming ? AdvancedDirectoryTransferDirection.Incoming : AdvancedDirectoryTransferDirection.Outgoing;
				}
				set
				{
					IsIncoming = (value == AdvancedDirectoryTransferDirection.Incoming);
				}
			}

			internal bool EditSubdirectories(ref string[] subdirs, IProjectContextSource provider)
			{
				// An incoming transfer picks subfolders under RemotePath and an outgoing one under
				// LocalPath. Variables are expanded only when a project context exists.
				var path = IsIncoming ? RemotePath : LocalPath;

				var ctx = provider?.GetMostRecentProjectContext();
				if (ctx != null)
					path = ctx.CommandTransformer.ExpandVariables(path);

				var host = _RemoteHost;
				if (ctx != null)
					host = ctx.CommandTransformer.ExpandVariables(host);

				var dlg = new SubdirectoryPickerWindow(new SubdirectoryPickerWindow.DirectoryPickerWindowSettings
				{
					Prompt = "Please select the directories to transfer.",
					ShowFileNodes = true,
					InitialValues = subdirs,
					RootFolder = path,
					RemoteHost = IsIncoming ? (host ?? ctx?.DefaultRemoteHost) : null
				});

				// A confirmed dialog replaces subdirs with the picker's selection and returns
				// true. A cancelled dialog leaves subdirs unchanged and returns false.
				if (dlg.ShowDialog() == true)
				{
					subdirs = dlg.Controller.SelectedDirectories;
					return true;
				}
				return false;
			}
		}
	}
}
