/*
 * Edits the custom build mode's settings: the build and clean command lines, the main build
 * directory and the path of the file to debug. The UserControl lays out a two-column grid of
 * labels and text boxes that are bound two-way to ControllerImpl, which is the IPropertyPage the
 * settings window uses. ImportSettings fills the controller's properties while holding back
 * SettingsChanged, and it remembers the original commands. ExportSettings then builds new commands
 * from the edited fields on top of those originals. Stub creates the control and hands out its
 * controller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using VelmeNex.WPF.Basics;
using VisualGDB.Backend.Subsystems.Build;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
	/// <summary>
	/// The page of the custom build mode: the command that builds the project and the one that
	/// cleans it (program, arguments, working directory), the build directory and the file that is
	/// debugged. A command left without a program is saved as none.
	/// </summary>
	internal class BasicCustomBuildPropertyPage : UserControl
	{
		public BasicCustomBuildPropertyPage()
		{
			// The controller is set as DataContext before the rows are added, so each binding
			// created in AddRow resolves against the controller.
			Controller = new ControllerImpl(this);
			DataContext = Controller;

			var grid = new Grid { Margin = new Thickness(8) };
			// Column 0 sizes to the widest label; column 1 takes the remaining width for the text
			// boxes.
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			AddHeader(grid, "Build command");
			AddRow(grid, "Program:", nameof(ControllerImpl.BuildProgram));
			AddRow(grid, "Arguments:", nameof(ControllerImpl.BuildArguments));
			AddRow(grid, "Working directory:", nameof(ControllerImpl.BuildWorkingDirectory));
			AddHeader(grid, "Clean command");
			AddRow(grid, "Program:", nameof(ControllerImpl.CleanProgram));
			AddRow(grid, "Arguments:", nameof(ControllerImpl.CleanArguments));
			AddRow(grid, "Working directory:", nameof(ControllerImpl.CleanWorkingDirectory));
			AddHeader(grid, "Output");
			AddRow(grid, "Build directory:", nameof(ControllerImpl.BuildDirectory));
			AddRow(grid, "File to debug:", nameof(ControllerImpl.TargetPath));

			Content = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		}

		internal ControllerImpl Controller { get; }

		static void AddHeader(Grid grid, string text)
		{
			// Each call appends one row and places the header in it, found as Count - 1; the
			// header spans both columns.
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			var header = new TextBlock { Text = text, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) };
			Grid.SetRow(header, grid.RowDefinitions.Count - 1);
			Grid.SetColumnSpan(header, 2);
			grid.Children.Add(header);
		}

		static void AddRow(Grid grid, string label, string property)
		{
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			int row = grid.RowDefinitions.Count - 1;

			var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 8, 2) };
			Grid.SetRow(text, row);
			grid.Children.Add(text);

			var box = new TextBox { Margin = new Thickness(0, 2, 0, 2) };
			// UpdateSourceTrigger.PropertyChanged pushes every keystroke into the controller's
			// setter, so SettingsChanged fires while typing, not only when the box loses focus.
			box.SetBinding(TextBox.TextProperty, new Binding(property) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
			Grid.SetRow(box, row);
			Grid.SetColumn(box, 1);
			grid.Children.Add(box);
		}

		internal class ControllerImpl : NotifyPropertyChangedImpl, IWpfHost, IPropertyPage
		{
			string _BuildProgram, _BuildArguments, _BuildWorkingDirectory;
			string _CleanProgram, _CleanArguments, _CleanWorkingDirectory;
			string _BuildDirectory, _TargetPath;
			/// <summary>
			/// The commands as read at import; export starts from them so the fields of
			/// CommandLineAction not edited here are carried over.
			/// </summary>
			CommandLineAction _OriginalBuildCommand, _OriginalCleanCommand;
			/// <summary>
			/// True only while ImportSettings runs; Set checks it so imported values are not
			/// reported as user edits.
			/// </summary>
			bool _ImportInProgress;

			public ControllerImpl(UIElement control)
			{
				WPFControl = control;
			}

			public UIElement WPFControl { get; }
			/// <summary>
			/// The UI is supplied only through WPFControl; no Windows Forms control is returned.
			/// </summary>
			public System.Windows.Forms.Control Control => null;
			public AutoSizeKind AutoSizeMode => AutoSizeKind.GrowAndShrink;
			public event SettingsChangedHandler SettingsChanged;

			public string BuildProgram { get => _BuildProgram; set => Set(ref _BuildProgram, value, nameof(BuildProgram)); }
			public string BuildArguments { get => _BuildArguments; set => Set(ref _BuildArguments, value, nameof(BuildArguments)); }
			public string BuildWorkingDirectory { get => _BuildWorkingDirectory; set => Set(ref _BuildWorkingDirectory, value, nameof(BuildWorkingDirectory)); }
			public string CleanProgram { get => _CleanProgram; set => Set(ref _CleanProgram, value, nameof(CleanProgram)); }
			public string CleanArguments { get => _CleanArguments; set => Set(ref _CleanArguments, value, nameof(CleanArguments)); }
			public string CleanWorkingDirectory { get => _CleanWorkingDirectory; set => Set(ref _CleanWorkingDirectory, value, nameof(CleanWorkingDirectory)); }
			public string BuildDirectory { get => _BuildDirectory; set => Set(ref _BuildDirectory, value, nameof(BuildDirectory)); }
			public string TargetPath { get => _TargetPath; set => Set(ref _TargetPath, value, nameof(TargetPath)); }

			void Set(ref string field, string value, string name)
			{
				// Assigning the same value, including null over null, raises no notification at
				// all.
				if (field == value)
					return;
				field = value;
				OnPropertyChanged(name);
				if (!_ImportInProgress)
					SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = TypedCast.Cast<BasicCustomBuildSubsystemSettings>(settingsObject);
				try
				{
					// The flag is set inside the try so the finally clears it even if a setter
					// throws; otherwise every later edit would go unreported.
					_ImportInProgress = true;
					_OriginalBuildCommand = settings.BuildCommand;
					_OriginalCleanCommand = settings.CleanCommand;
					// A missing command leaves all three of its fields null.
					BuildProgram = settings.BuildCommand?.Command;
					BuildArguments = settings.BuildCommand?.Arguments;
					BuildWorkingDirectory = settings.BuildCommand?.WorkingDirectory;
					CleanProgram = settings.CleanCommand?.Command;
					CleanArguments = settings.CleanCommand?.Arguments;
					CleanWorkingDirectory = settings.CleanCommand?.WorkingDirectory;
					BuildDirectory = settings.MainBuildDirectory;
					TargetPath = settings.AbsoluteTargetPath;
				}
				finally
				{
					_ImportInProgress = false;
				}
			}

			public void ExportSettings(object settingsObject, IProjectServiceHost ectx)
			{
				var settings = TypedCast.Cast<BasicCustomBuildSubsystemSettings>(settingsObject);
				settings.BuildCommand = MakeCommand(_OriginalBuildCommand, BuildProgram, BuildArguments, BuildWorkingDirectory);
				settings.CleanCommand = MakeCommand(_OriginalCleanCommand, CleanProgram, CleanArguments, CleanWorkingDirectory);
				// A blank build directory is saved as "$(SourceDir)", and a blank file to debug is
				// saved as null.
				settings.MainBuildDirectory = string.IsNullOrWhiteSpace(BuildDirectory) ? "$(SourceDir)" : BuildDirectory;
				settings.AbsoluteTargetPath = string.IsNullOrWhiteSpace(TargetPath) ? null : TargetPath;
			}

			/// <summary>
			/// The command with the edited program, arguments and working directory; the rest of the
			/// original command (its host, environment...) is kept. No program means no command.
			/// </summary>
			static CommandLineAction MakeCommand(CommandLineAction original, string program, string arguments, string workingDirectory)
			{
				// A whitespace-only program drops the whole command: program "  " with arguments
				// "all" exports null, and the arguments are lost.
				if (string.IsNullOrWhiteSpace(program))
					return null;
				// Without an imported original (none was present, or Export runs before Import), a
				// new CommandLineAction is the base.
				var command = original?.Clone() ?? new CommandLineAction();
				command.Command = program;
				command.Arguments = arguments;
				command.WorkingDirectory = workingDirectory;
				return command;
			}

			public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				// The page uses no project context, so there is nothing to update and it reports
				// success.
				return true;
			}
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x200000;
			public System.Drawing.Image Icon => Properties.Resources.basic_build_32;
			public string Title => "Custom build settings";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				// The provider returns the controller, not the control; the control stays
				// reachable as the controller's WPFControl.
				var page = new BasicCustomBuildPropertyPage().Controller;
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
