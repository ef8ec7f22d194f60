#if ENGINE || REMOTECORE
using VisualGDB.Utils;

namespace VisualGDB.Common_GUI.WPF.CustomActions
{
	partial class AndroidDirectoryTransferActionEditor : System.Windows.Controls.UserControl
	{
		public AndroidDirectoryTransferActionEditor()
		{
			Controller = new ControllerImpl();
			Controller.PropertyChanged += Controller_PropertyChanged;
			InitializeComponent();
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public string DeviceName { get => _DeviceName; set { _DeviceName = value; OnPropertyChanged(nameof(DeviceName)); } }
			public string AndroidPath { get => _AndroidPath; set { _AndroidPath = value; OnPropertyChanged(nameof(AndroidPath)); } }
			public string LocalPath { get => _LocalPath; set { _LocalPath = value; OnPropertyChanged(nameof(LocalPath)); } }

			string _DeviceName;
			string _AndroidPath;
			string _LocalPath;

			public VisualGDBProjectHelpers.AndroidDirectoryTransferAction Action
			{
				get => new VisualGDBProjectHelpers.AndroidDirectoryTransferAction
				{
					AndroidDeviceName = DeviceName,
					AndroidDirectory = AndroidPath,
					LocalDirectory = LocalPath
				};
				set
				{
					if (value == null)
						value = new VisualGDBProjectHelpers.AndroidDirectoryTransferAction();

					DeviceName = value.AndroidDeviceName;
					AndroidPath = value.AndroidDirectory;
					LocalPath = value.LocalDirectory;
				}
			}
		}

		ReentrancyGuard _Sync = new ReentrancyGuard();

		public static readonly System.Windows.DependencyProperty ActionProperty = System.Windows.DependencyProperty.Register(nameof(Action), typeof(VisualGDBProjectHelpers.AndroidDirectoryTransferAction), typeof(AndroidDirectoryTransferActionEditor));

		public VisualGDBProjectHelpers.AndroidDirectoryTransferAction Action
		{
			get { return (VisualGDBProjectHelpers.AndroidDirectoryTransferAction)GetValue(ActionProperty); }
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
					Controller.Action = e.NewValue as VisualGDBProjectHelpers.AndroidDirectoryTransferAction;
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

		private void SelectDevice(object sender, VelmeNex.WPF.FilesAndLists.BasicListEditor.EditListEventArgs e)
		{
			AndroidSourceTransferActionEditor.EditDevice(e);
		}
	}
}
#endif
