/*
 * Edits one file-transfer custom action (source and target host, source and target path, overwrite
 * trigger) through a WPF control whose XAML binds to a nested controller. The editor's Action
 * dependency property and the controller's fields mirror each other. A new Action is unpacked into
 * the controller's properties, and any controller property change rebuilds a fresh action and
 * writes it back to Action. Both directions enter the same _Sync guard and act only when
 * scope.Entered is true, which keeps them from driving each other in a loop. Host changes also
 * pass the host to RemoteFSAccessor under the property's name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Common_GUI.WPF.CustomActions
{
	/// <summary>
	/// Interaction logic for FileTransferActionEditor.xaml
	/// </summary>
	internal partial class FileTransferActionEditor : UserControl
	{
		/// <summary>
		/// Holds the editable fields. Each setter stores its value and then raises PropertyChanged,
		/// and the editor listens to that event.
		/// </summary>
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			private string _SourcePath;
			private ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger _SyncMode;
			private string _TargetPath;
			private ZalmeZa.Commands.RemoteHostSettings _SourceHost;
			private ZalmeZa.Commands.RemoteHostSettings _TargetHost;
			/// <summary>
			/// The owning editor. The host setters pass it to RemoteFSAccessor.ApplyHostResources.
			/// </summary>
			private UserControl _Control;

			public string SourcePath
			{
				get => _SourcePath;
				set
				{
					_SourcePath = value;
					OnPropertyChanged(nameof(SourcePath));
				}
			}

			public ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger SyncMode
			{
				get => _SyncMode;
				set
				{
					_SyncMode = value;
					OnPropertyChanged(nameof(SyncMode));
				}
			}

			public string TargetPath
			{
				get => _TargetPath;
				set
				{
					_TargetPath = value;
					OnPropertyChanged(nameof(TargetPath));
				}
			}

			public ZalmeZa.Commands.RemoteHostSettings SourceHost
			{
				get => _SourceHost;
				set
				{
					_SourceHost = value;
					OnPropertyChanged(nameof(SourceHost));

					// The resource key is the property name ("SourceHost" or "TargetHost"), so the
					// two hosts are applied to the control separately.
					RemoteFSAccessor.ApplyHostResources(_Control, value, nameof(SourceHost));
				}
			}

			public ZalmeZa.Commands.RemoteHostSettings TargetHost
			{
				get => _TargetHost;
				set
				{
					_TargetHost = value;
					OnPropertyChanged(nameof(TargetHost));

					RemoteFSAccessor.ApplyHostResources(_Control, value, nameof(TargetHost));
				}
			}

			/// <summary>
			/// The getter builds a new FileTransferAction on every read, so each change hands a new
			/// instance to the editor's Action property.
			/// </summary>
			public VisualGDBProjectHelpers.FileTransferAction Action
			{
				get => new VisualGDBProjectHelpers.FileTransferAction() { SourceHost = SourceHost, DestinationHost = TargetHost, SourceFilePath = SourcePath, DestinationFilePath = TargetPath, OverwriteTrigger = SyncMode };
				// A null action clears every field: hosts and paths become null, and SyncMode gets
				// the enum's default value. Each assignment raises its own PropertyChanged.
				set
				{
					SourceHost = value?.SourceHost;
					TargetHost = value?.DestinationHost;
					SourcePath = value?.SourceFilePath;
					TargetPath = value?.DestinationFilePath;
					SyncMode = value != null ? value.OverwriteTrigger : default(ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger);
				}
			}

			/// <summary>
			/// The three overwrite triggers offered for selection, listed in this order.
			/// </summary>
			public ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger[] SyncModes { get; } = { ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger.Always, ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger.OnlyIfMissing, ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger.Stat };

			public ControllerImpl(UserControl control) => _Control = control;
		}

		public ControllerImpl Controller { get; }
		private ReentrancyGuard _Sync = new ReentrancyGuard();
		public static readonly DependencyProperty ActionProperty = DependencyProperty.Register(nameof(Action), typeof(VisualGDBProjectHelpers.FileTransferAction), typeof(FileTransferActionEditor), new PropertyMetadata(null));
		public VisualGDBProjectHelpers.FileTransferAction Action
		{
			get { return (VisualGDBProjectHelpers.FileTransferAction)GetValue(ActionProperty); }
			set { SetValue(ActionProperty, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == ActionProperty)
			{
				// Unpacking the new action raises several controller PropertyChanged events.
				// Because this scope holds _Sync, Controller_PropertyChanged skips its write-back
				// while the unpacking runs.
				using (ReentrancyGuard.ReentrancyScope scope = _Sync.Enter())
					if (scope.Entered)
						Controller.Action = e.NewValue as VisualGDBProjectHelpers.FileTransferAction;
			}
		}

		private void Controller_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Fires once per changed controller property and writes a newly built action into
			// ActionProperty through BindingTarget.SetValueOrBind.
			using (ReentrancyGuard.ReentrancyScope scope = _Sync.Enter())
				if (scope.Entered)
					BindingTarget.SetValueOrBind(this, ActionProperty, Controller.Action, SetValueOptions.Current);
		}

		public FileTransferActionEditor()
		{
			// The controller and its handler are set up before InitializeComponent, so XAML
			// bindings to Controller find it when the markup loads.
			this.Controller = new ControllerImpl(this);
			this.Controller.PropertyChanged += Controller_PropertyChanged;

			InitializeComponent();
		}
	}
}
