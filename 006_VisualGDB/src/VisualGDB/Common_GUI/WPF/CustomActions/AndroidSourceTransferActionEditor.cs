#if ENGINE || REMOTECORE
using VelmeNex.WPF.FilesAndLists;
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Common_GUI.WPF.Embedded;
using VisualGDB.Utils;

namespace VisualGDB.Common_GUI.WPF.CustomActions
{
	partial class AndroidSourceTransferActionEditor : System.Windows.Controls.UserControl
	{
		public AndroidSourceTransferActionEditor()
		{
			Controller = new ControllerImpl();
			Controller.PropertyChanged += Controller_PropertyChanged;
			InitializeComponent();
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public string DeviceName { get => _DeviceName; set { _DeviceName = value; OnPropertyChanged(nameof(DeviceName)); } }
			public string LocalDirectory { get => _LocalDirectory; set { _LocalDirectory = value; OnPropertyChanged(nameof(LocalDirectory)); } }
			public bool UseProjectDirectory { get => _UseProjectDirectory; set { _UseProjectDirectory = value; OnPropertyChanged(nameof(UseProjectDirectory)); OnPropertyChanged(nameof(DontUseProjectDirectory)); } }
			public bool DontUseProjectDirectory => !_UseProjectDirectory;

			public string SpecificSubfolders { get => _SpecificSubfolders; set { _SpecificSubfolders = value; OnPropertyChanged(nameof(SpecificSubfolders)); } }
			public string AndroidDirectory { get => _AndroidDirectory; set { _AndroidDirectory = value; OnPropertyChanged(nameof(AndroidDirectory)); } }
			public string[] FileMasks { get => _FileMasks; set { _FileMasks = value; OnPropertyChanged(nameof(FileMasks)); } }
			public bool RetransferAll { get => _RetransferAll; set { _RetransferAll = value; OnPropertyChanged(nameof(RetransferAll)); } }
			public DirectoryTransferActionEditor.SubfolderMode SubfolderMode { get => _SubfolderMode; set { _SubfolderMode = value; OnPropertyChanged(nameof(SubfolderMode)); } }

			string _DeviceName, _LocalDirectory, _SpecificSubfolders , _AndroidDirectory;
			bool _UseProjectDirectory, _RetransferAll;
			DirectoryTransferActionEditor.SubfolderMode _SubfolderMode;
			string[] _FileMasks;

			public VisualGDBProjectHelpers.AndroidSourceTransferAction Action
			{
				get => new VisualGDBProjectHelpers.AndroidSourceTransferAction
				{
					AndroidDeviceName = DeviceName,
					LocalDirectory = UseProjectDirectory ? "$(ProjectDir)" : LocalDirectory,
					AndroidDirectory = AndroidDirectory,
					FileMasks = _FileMasks?.ToList() ?? new List<string>(),
					TransferNewFilesOnly = !RetransferAll,
					IncludeSubdirectories = SubfolderMode != DirectoryTransferActionEditor.SubfolderMode.None,
					SelectedDirectories = SubfolderMode == DirectoryTransferActionEditor.SubfolderMode.Specific ? _SpecificSubfolders?.Split(';')?.ToList() : null,
				};
				set
				{
					if (value == null)
						value = new VisualGDBProjectHelpers.AndroidSourceTransferAction();

					DeviceName = value.AndroidDeviceName;
					LocalDirectory = value.LocalDirectory;
					AndroidDirectory = value.AndroidDirectory;
					FileMasks = value.FileMasks?.ToArray();
					
					if (value.IncludeSubdirectories && value.SelectedDirectories != null && value.SelectedDirectories.Count > 0)
						SubfolderMode = DirectoryTransferActionEditor.SubfolderMode.Specific;
					else if (value.IncludeSubdirectories)
						SubfolderMode = DirectoryTransferActionEditor.SubfolderMode.All;
					else
						SubfolderMode = DirectoryTransferActionEditor.SubfolderMode.None;

					RetransferAll = !value.TransferNewFilesOnly;
					UseProjectDirectory = LocalDirectory == "$(ProjectDir)";
					SpecificSubfolders = string.Join(";", value.SelectedDirectories?.ToArray() ?? new string[0]);
				}
			}
		}

		ReentrancyGuard _Sync = new ReentrancyGuard();

		public static readonly System.Windows.DependencyProperty ActionProperty = System.Windows.DependencyProperty.Register(nameof(Action), typeof(VisualGDBProjectHelpers.AndroidSourceTransferAction), typeof(AndroidSourceTransferActionEditor));

		public VisualGDBProjectHelpers.AndroidSourceTransferAction Action
		{
			get { return (VisualGDBProjectHelpers.AndroidSourceTransferAction)GetValue(ActionProperty); }
			set { SetValue(ActionProperty, value); }
		}

		protected override void OnPropertyChanged(System.Windows.DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == ActionProperty)
			{
				using (ReentrancyGuard.ReentrancyScope scope = _Sync.Enter())
				{
					if (!scope.Entered)
						return;
					Controller.Action = e.NewValue as VisualGDBProjectHelpers.AndroidSourceTransferAction;
				}
			}
		}

		private void Controller_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Controller.DeviceName))
				ProjectFSAccessor.RegisterFSAccessor(Resources, Controller.DeviceName, null);

			using (ReentrancyGuard.ReentrancyScope scope = _Sync.Enter())
			{
				if (!scope.Entered)
					return;
				BindingTarget.SetValueOrBind(this, ActionProperty, Controller.Action, SetValueOptions.Current);
			}
		}

		public ControllerImpl Controller { get; }

		private void EditSubdirectories(object sender, VelmeNex.WPF.FilesAndLists.BasicListEditor.EditListEventArgs e)
		{
			try
			{
				string rootFolder = Controller.LocalDirectory;
				rootFolder = ((ProjectContext4)ProjectContext3.GetCurrent(this))?.CommandTransformer?.MapMacros(rootFolder) ?? rootFolder;
				var dlg = new SubdirectoryPickerWindow(new SubdirectoryPickerWindow.DirectoryPickerWindowSettings
				{
					Prompt = "Please select the directories that will be sent to the remote machine during build.",
					RootFolder = rootFolder,
					InitialValues = e.Text?.Split(';'),
				});
				if (dlg.ShowDialog() == true)
				{
					if (dlg.Controller.SelectedDirectories == null)
						Controller.SubfolderMode = DirectoryTransferActionEditor.SubfolderMode.All;
					else
						e.Text = string.Join(";", dlg.Controller.SelectedDirectories);
				}
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void SelectDevice(object sender, VelmeNex.WPF.FilesAndLists.BasicListEditor.EditListEventArgs e)
		{
			EditDevice(e);
		}

		public static void EditDevice(VelmeNex.WPF.FilesAndLists.BasicListEditor.EditListEventArgs e)
		{
			var adb = new AdbCommand(AndroidSdkTools.AdbPath, null);
			List<AdbCommand.DeviceInfo> devices = adb.GetDevices();
			var sel = DeviceSelectionForm.SelectDevice(devices, out _, false);
			if (sel != null)
				e.Text = sel.SerialNumber;
		}
	}
}
#endif
