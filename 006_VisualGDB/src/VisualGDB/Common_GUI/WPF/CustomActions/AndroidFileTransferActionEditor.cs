#if ENGINE || REMOTECORE
using VisualGDB.Utils;

namespace VisualGDB.Common_GUI.WPF.CustomActions
{
	partial class AndroidFileTransferActionEditor : System.Windows.Controls.UserControl
	{
		public AndroidFileTransferActionEditor()
		{
			Controller = new ControllerImpl();
			Controller.PropertyChanged += Controller_PropertyChanged;
			InitializeComponent();
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public string DeviceName { get => _DeviceName; set { _DeviceName = value; OnPropertyChanged(nameof(DeviceName)); } }
			public bool Upload { get => _Upload; set { _Upload = value; OnPropertyChanged(nameof(Upload)); } }
			public string AndroidPath { get => _AndroidPath; set { _AndroidPath = value; OnPropertyChanged(nameof(AndroidPath)); } }
			public string LocalPath { get => _LocalPath; set { _LocalPath = value; OnPropertyChanged(nameof(LocalPath)); } }

			string _DeviceName;
			bool _Upload;
			string _AndroidPath;
			string _LocalPath;

			public VisualGDBProjectHelpers.AndroidFileTransferAction Action
			{
				get => new VisualGDBProjectHelpers.AndroidFileTransferAction
				{
					PushNotPull = Upload,
					AndroidDeviceName = DeviceName,
					AndroidFilePath = AndroidPath,
					LocalFilePath = LocalPath
				};
				set
				{
					if (value == null)
						value = new VisualGDBProjectHelpers.AndroidFileTransferAction();

					Upload = value.PushNotPull;
					DeviceName = value.AndroidDeviceName;
					AndroidPath = value.AndroidFilePath;
					LocalPath = value.LocalFilePath;
				}
			}
		}

		ReentrancyGuard _Sync = new ReentrancyGuard();

		public static readonly System.Windows.DependencyProperty ActionProperty = System.Windows.DependencyProperty.Register(nameof(Action), typeof(VisualGDBProjectHelpers.AndroidFileTransferAction), typeof(AndroidFileTransferActionEditor));

		public VisualGDBProjectHelpers.AndroidFileTransferAction Action
		{
			get { return (VisualGDBProjectHelpers.AndroidFileTransferAction)GetValue(ActionProperty); }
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
					Controller.Action = e.NewValue as VisualGDBProjectHelpers.AndroidFileTransferAction;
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
