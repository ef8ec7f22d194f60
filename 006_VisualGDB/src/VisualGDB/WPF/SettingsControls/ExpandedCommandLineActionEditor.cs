using System.Windows;
using System.Windows.Controls;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.SettingsControls
{
	/// <summary>
	/// The full (expanded) editor of a command-line action: command, arguments, working directory
	/// and, when allowed, the background mode. Every edit writes a new
	/// <see cref="CommandLineAction"/> into <see cref="Action"/>.
	/// </summary>
	public class ExpandedCommandLineActionEditor : UserControl
	{
		public static readonly DependencyProperty ActionProperty = DependencyProperty.Register
			(nameof(Action), typeof(CommandLineAction), typeof(ExpandedCommandLineActionEditor));

		public CommandLineAction Action { get { return (CommandLineAction)GetValue(ActionProperty); } set { SetValue(ActionProperty, value); } }

		readonly TextBox _Command = new TextBox(), _Arguments = new TextBox(), _WorkingDirectory = new TextBox();
		readonly CheckBox _Background = new CheckBox { Content = "Run in background", Visibility = Visibility.Collapsed };
		readonly ReentrancyGuard _Sync = new ReentrancyGuard();

		/// <summary>
		/// Shows the "run in background" check box.
		/// </summary>
		public bool AllowBackgroundMode
		{
			get { return _Background.Visibility == Visibility.Visible; }
			set { _Background.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
		}

		/// <summary>
		/// Allows running the action when testing it. The plain editor has no test button, so
		/// the value is only kept.
		/// </summary>
		public bool AllowTesting { get; set; }

		public ExpandedCommandLineActionEditor()
		{
			var grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			AddRow(grid, "Command:", _Command);
			AddRow(grid, "Arguments:", _Arguments);
			AddRow(grid, "Working directory:", _WorkingDirectory);
			AddRow(grid, null, _Background);
			Content = grid;

			_Command.TextChanged += (s, e) => PushAction();
			_Arguments.TextChanged += (s, e) => PushAction();
			_WorkingDirectory.TextChanged += (s, e) => PushAction();
			_Background.Checked += (s, e) => PushAction();
			_Background.Unchecked += (s, e) => PushAction();
		}

		static void AddRow(Grid grid, string label, UIElement editor)
		{
			int row = grid.RowDefinitions.Count;
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			if (label != null)
			{
				var text = new TextBlock { Text = label, Margin = new Thickness(0, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
				Grid.SetRow(text, row);
				grid.Children.Add(text);
			}
			Grid.SetRow(editor, row);
			Grid.SetColumn(editor, 1);
			grid.Children.Add(editor);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property != ActionProperty)
				return;
			using (var scope = _Sync.Enter())
			{
				if (!scope.Entered)
					return;
				var action = e.NewValue as CommandLineAction;
				_Command.Text = action?.Command ?? "";
				_Arguments.Text = action?.Arguments ?? "";
				_WorkingDirectory.Text = action?.WorkingDirectory ?? "";
				_Background.IsChecked = action?.BackgroundMode == true;
			}
		}

		void PushAction()
		{
			using (var scope = _Sync.Enter())
			{
				if (!scope.Entered)
					return;
				var old = Action;
				Action = new CommandLineAction
				{
					Command = _Command.Text,
					Arguments = _Arguments.Text,
					WorkingDirectory = _WorkingDirectory.Text,
					Environment = old?.Environment,
					RemoteHost = old?.RemoteHost,
					BackgroundMode = AllowBackgroundMode && _Background.IsChecked == true ? true : (bool?)null,
				};
			}
		}
	}
}
