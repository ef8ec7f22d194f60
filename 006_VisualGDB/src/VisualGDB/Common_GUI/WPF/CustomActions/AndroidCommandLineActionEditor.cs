#if ENGINE || REMOTECORE
namespace VisualGDB.Common_GUI.WPF.CustomActions
{
	partial class AndroidCommandLineActionEditor : System.Windows.Controls.UserControl
	{
		public AndroidCommandLineActionEditor()
		{
			Controller = new ControllerImpl();
			Controller.PropertyChanged += Controller_PropertyChanged;
			InitializeComponent();
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public string DeviceName { get => _DeviceName; set { _DeviceName = value; OnPropertyChanged(nameof(DeviceName)); } }
			public string Command { get => _Command; set { _Command = value; OnPropertyChanged(nameof(Command)); } }
			public string Arguments { get => _Arguments; set { _Arguments = value; OnPropertyChanged(nameof(Arguments)); } }
			public string WorkingDirectory { get => _WorkingDirectory; set { _WorkingDirectory = value; OnPropertyChanged(nameof(WorkingDirectory)); } }
			public string[] Environment { get => _Environment; set { _Environment = value; OnPropertyChanged(nameof(Environment)); } }

			string _DeviceName;
			string _Command;
			string _Arguments;
			string _WorkingDirectory;
			string[] _Environment;

			public VisualGDBProjectHelpers.AndroidCommandLineAction Action
			{
				get => new VisualGDBProjectHelpers.AndroidCommandLineAction
				{
					AndroidDeviceName = DeviceName,
					Arguments = Arguments,
					Command = Command,
					Environment = ZalmeZa.Commands.ModifiedEnvirionment.FromStringArray(Environment),
					WorkingDirectory = WorkingDirectory
				};
				set
				{
					if (value == null)
						value = new VisualGDBProjectHelpers.AndroidCommandLineAction();

					DeviceName = value.AndroidDeviceName;
					Arguments = value.Arguments;
					Command = value.Command;
					WorkingDirectory = value.WorkingDirectory;
					Environment = value.Environment?.ToStringArray();
				}
			}
		}

		ReentrancyGuard _Sync = new ReentrancyGuard();

		public static readonly System.Windows.DependencyProperty ActionProperty = System.Windows.DependencyProperty.Register(nameof(Action), typeof(VisualGDBProjectHelpers.AndroidCommandLineAction), typeof(AndroidCommandLineActionEditor));

		public VisualGDBProjectHelpers.AndroidCommandLineAction Action
		{
			get { return (VisualGDBProjectHelpers.AndroidCommandLineAction)GetValue(ActionProperty); }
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
					Controller.Action = e.NewValue as VisualGDBProjectHelpers.AndroidCommandLineAction;
				}
			}
		}

		private void Controller_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if(e.PropertyName == nameof(Controller.DeviceName))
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
