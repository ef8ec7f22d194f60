/*
 * Edits one directory transfer action (a source host, a source directory and a destination
 * directory) by mirroring the editor's Action dependency property into a nested controller that
 * the XAML binds to. A new Action is unpacked into the controller. Every controller change
 * rebuilds an action and writes it back. Both directions enter the shared _Sync guard and act only
 * when scope.Entered is true, so neither keeps re-triggering the other. Only the source side has a
 * host here, and changing it passes that host to RemoteFSAccessor under "SourceHost".
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Common_GUI.WPF.CustomActions
{
	/// <summary>
	/// Interaction logic for LegacyDirectoryTransferActionEditor.xaml
	/// </summary>
	internal partial class LegacyDirectoryTransferActionEditor : UserControl
	{
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			private string _SourcePath;
			private string _TargetPath;
			private ZalmeZa.Commands.RemoteHostSettings _SourceHost;
			/// <summary>
			/// The owning editor, used as the target of ApplyHostResources.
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
					
					// Runs after PropertyChanged, so the editor has already been notified by the
					// time the host is applied to the control.
					RemoteFSAccessor.ApplyHostResources(_Control, value, nameof(SourceHost));
				}
			}

			public VisualGDBProjectHelpers.DirectoryTransferAction Action
			{
				// A new DirectoryTransferAction is built on every read from the three current
				// fields. Only these three fields are copied.
				get => new VisualGDBProjectHelpers.DirectoryTransferAction() { SourceHost = SourceHost, SourceDirectoryPath = SourcePath, DestinationDirectoryPath = TargetPath };
				// A null action sets all three fields to null, one PropertyChanged at a time.
				set
				{
					SourceHost = value?.SourceHost;
					SourcePath = value?.SourceDirectoryPath;
					TargetPath = value?.DestinationDirectoryPath;
				}
			}

			public ControllerImpl(UserControl control) => _Control = control;
		}

		public ControllerImpl Controller { get; }
		private ReentrancyGuard _Sync = new ReentrancyGuard();
		public static readonly DependencyProperty ActionProperty = DependencyProperty.Register(nameof(Action), typeof(VisualGDBProjectHelpers.DirectoryTransferAction), typeof(LegacyDirectoryTransferActionEditor), new PropertyMetadata(null));
		public VisualGDBProjectHelpers.DirectoryTransferAction Action
		{
			get { return (VisualGDBProjectHelpers.DirectoryTransferAction)GetValue(ActionProperty); }
			set { SetValue(ActionProperty, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == ActionProperty)
			{
				// While this scope holds _Sync, the controller events raised by the unpacking do
				// not write an action back into ActionProperty.
				using (ReentrancyGuard.ReentrancyScope scope = _Sync.Enter())
					if (scope.Entered)
						Controller.Action = e.NewValue as VisualGDBProjectHelpers.DirectoryTransferAction;
			}
		}

		private void Controller_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Writes a freshly built action back after any controller property change, unless the
			// change came from OnPropertyChanged above.
			using (ReentrancyGuard.ReentrancyScope scope = _Sync.Enter())
				if (scope.Entered)
					BindingTarget.SetValueOrBind(this, ActionProperty, Controller.Action, SetValueOptions.Current);
		}

		public LegacyDirectoryTransferActionEditor()
		{
			// The controller is created and subscribed before InitializeComponent so the XAML
			// bindings to Controller resolve.
			this.Controller = new ControllerImpl(this);
			this.Controller.PropertyChanged += Controller_PropertyChanged;
			InitializeComponent();
		}
	}
}
