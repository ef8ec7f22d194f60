/*
 * Edits a "set variable" custom action. The variable is filled from a command's output, from a
 * file's contents, or from a fixed expression, and Subtype picks which of the three action classes
 * is built. The editor's Action dependency property and the nested controller mirror each other
 * through the shared _Sync guard. Setting Action unpacks it into controller fields, and each
 * controller change rebuilds an action and writes it back. FileHost changes also pass the host to
 * RemoteFSAccessor under "SetVariableActionHost". The test button runs the configured action once
 * against the project context and reports the resulting value in a dialog.
 */
using VelmeNex.WPF.Basics;
using ZalmeZa.Commands;
using System;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF.CustomActions
{
	/// <summary>
	/// Interaction logic for SetVariableActionEditor.xaml
	/// </summary>
	internal partial class SetVariableActionEditor : UserControl
	{
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			/// <summary>
			/// Selects which action class the Action getter builds. The fields of the unselected
			/// subtypes are kept, not cleared.
			/// </summary>
			public enum SubtypeEnum
			{
				File,
				ActionOutput,
				FixedValue
			}

			private string _VariableName;
			private SubtypeEnum _Subtype;
			/// <summary>
			/// Stores the command action itself when a command-based action is loaded. The getter
			/// copies only its command, arguments, working directory, environment and remote host.
			/// </summary>
			private ZalmeZa.Commands.CommandLineAction _Command;
			private string _RegularExpression;
			private string _FixedValue;
			private string _FilePath;
			private ZalmeZa.Commands.RemoteHostSettings _FileHost;

			public string VariableName
			{
				get => _VariableName;
				set
				{
					_VariableName = value;
					OnPropertyChanged(nameof(VariableName));
				}
			}

			public SubtypeEnum Subtype
			{
				get => _Subtype;
				set
				{
					_Subtype = value;
					OnPropertyChanged(nameof(Subtype));
				}
			}

			public ZalmeZa.Commands.CommandLineAction Command
			{
				get => _Command;
				set
				{
					_Command = value;
					OnPropertyChanged(nameof(Command));
				}
			}

			public string RegularExpression
			{
				get => _RegularExpression;
				set
				{
					_RegularExpression = value;
					OnPropertyChanged(nameof(RegularExpression));
				}
			}

			public string FixedValue
			{
				get => _FixedValue;
				set
				{
					_FixedValue = value;
					OnPropertyChanged(nameof(FixedValue));
				}
			}

			public string FilePath
			{
				get => _FilePath;
				set
				{
					_FilePath = value;
					OnPropertyChanged(nameof(FilePath));
				}
			}

			public ZalmeZa.Commands.RemoteHostSettings FileHost
			{
				get => _FileHost;
				set
				{
					_FileHost = value;
					OnPropertyChanged(nameof(FileHost));
				}
			}

			public ZalmeZa.Commands.CustomActionBase Action
			{
				get
				{
					// Every read creates a new action of the selected subtype from the current
					// fields.
					switch (Subtype)
					{
						case SubtypeEnum.ActionOutput:
							return new VisualGDBProjectHelpers.SetVariableFromCommandAction() { Command = Command?.Command, Arguments = Command?.Arguments, WorkingDirectory = Command?.WorkingDirectory, Environment = Command?.Environment, RemoteHost = Command?.RemoteHost, VariableName = VariableName, RegularExpression = RegularExpression };

						case SubtypeEnum.File:
							return new VisualGDBProjectHelpers.SetVariableFromFileAction() { FilePath = FilePath, RemoteHost = FileHost, VariableName = VariableName };

						case SubtypeEnum.FixedValue:
							return new VisualGDBProjectHelpers.SetVariableFromExpression() { VariableName = VariableName, Expression = this.FixedValue };
					}

					// Reached only when Subtype holds a value outside the three named members, for
					// example an integer cast to the enum.
					throw new Exception("Invalid action subtype: " + Subtype.ToString());
				}
				set
				{
					// Any value that matches none of the three types, including null, leaves every
					// field unchanged. Subtype is assigned first, and each assignment raises its
					// own PropertyChanged.
					if (value is VisualGDBProjectHelpers.SetVariableFromCommandAction command)
					{
						Subtype = SubtypeEnum.ActionOutput;
						Command = command;
						VariableName = command.VariableName;
						RegularExpression = command.RegularExpression;
					}
					else if (value is VisualGDBProjectHelpers.SetVariableFromFileAction file)
					{
						Subtype = SubtypeEnum.File;
						FilePath = file.FilePath;
						FileHost = file.RemoteHost;
						VariableName = file.VariableName;
					}
					else if (value is VisualGDBProjectHelpers.SetVariableFromExpression expr)
					{
						Subtype = SubtypeEnum.FixedValue;
						VariableName = expr.VariableName;
						FixedValue = expr.Expression;
					}
				}
			}

			/// <summary>
			/// Offers a single suggested name, "AttachPID".
			/// </summary>
			public string[] VariableSuggestions { get; } = new string[] { "AttachPID" };

			internal void Test(ProjectContext3 ctx)
			{
				try
				{
					// Builds the action before checking the name, so an invalid Subtype throws
					// here and is reported by the catch below.
					CustomActionBase action = Action;

					if (string.IsNullOrEmpty(VariableName))
						throw new Exception("Please specify the variable name");

					if (action is VisualGDBProjectHelpers.SetVariableFromCommandAction commandAction)
					{
						// Variables are expanded only when a context exists. The context is cast
						// to ProjectContext4, so a context of another type throws and the error is
						// reported.
						if (ctx != null)
							commandAction = ((ProjectContext4)ctx).CommandTransformer.ExpandVariables(commandAction, true);

						// The command's output is handled later in Form_CommandResultHandler, not
						// in this method.
						var form = new CommandRunner(commandAction);
						form.CommandResultHandler += Form_CommandResultHandler;
						form.Run();
					}
					else if (action is VisualGDBProjectHelpers.SetVariableFromFileAction fileAction)
					{
						string path = fileAction.FilePath;
						if (string.IsNullOrEmpty(path))
							throw new Exception("Please specify the file path");

						// Falls back to the unexpanded path when there is no context, no
						// transformer, or the expansion returns null. The host is resolved the
						// same way in the next lines.
						path = (ctx != null ? ((ProjectContext4)ctx).CommandTransformer?.ExpandVariables(path) : null) ?? path;

						ConnectionFactory factory = HostHelpers.AppServices.HostConnectionFactory;
						RemoteHostSettings host = ctx != null ? ((ProjectContext4)ctx).CommandTransformer?.ExpandVariables(fileAction.RemoteHost) : null;
						if (host == null)
							host = fileAction.RemoteHost;

						// A local target reads the file straight from disk, and a remote one
						// downloads it as text. Disposing the controller at the end of the using
						// block closes the target. The FixedValue subtype does nothing in this
						// method after the name check.
						using (TargetController controller = factory.OpenTarget(host, AccessFlags8.None, null))
						{
							string value;
							if (controller.IsLocal)
								value = System.IO.File.ReadAllText(path);
							else
								value = controller.DownloadText(path);

							MessageDialogs.ShowInfo("Success: " + this.VariableName + "=" + value, new object[0]);
						}
					}
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}

			/// <summary>
			/// Null output returns without setting handled, leaving that case to the runner. Any
			/// other output marks the result as handled.
			/// </summary>
			private void Form_CommandResultHandler(string allText, int exitCode, ref bool handled)
			{
				if (allText == null)
					return;

				handled = true;
				try
				{
					// The output is split on '\n' only, so "a\r\nb" yields "a\r" and "b", each
					// keeping any '\r'. A null result from ParseOutput means nothing was extracted
					// and produces a warning rather than an error.
					string value = VisualGDBProjectHelpers.SetVariableFromCommandAction.ParseOutput(RegularExpression, allText.Split('\n'));
					if (value == null)
						MessageDialogs.ShowWarning("Could not extract the output of the program.", new object[0]);
					else
						MessageDialogs.ShowInfo("Success: " + this.VariableName + "=" + value, new object[0]);
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}
		}

		public ControllerImpl Controller { get; }
		private ReentrancyGuard _Sync = new ReentrancyGuard();
		public static readonly DependencyProperty ActionProperty = DependencyProperty.Register(nameof(Action), typeof(ZalmeZa.Commands.CustomActionBase), typeof(SetVariableActionEditor), new PropertyMetadata(null));
		public ZalmeZa.Commands.CustomActionBase Action
		{
			get { return (ZalmeZa.Commands.CustomActionBase)GetValue(ActionProperty); }
			set { SetValue(ActionProperty, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == ActionProperty)
			{
				using (ReentrancyGuard.ReentrancyScope scope = _Sync.Enter())
					if (scope.Entered)
						Controller.Action = e.NewValue as ZalmeZa.Commands.CustomActionBase;
			}
		}

		private void Controller_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Applied before the guard check, so the host resources also update when FileHost
			// changes because a new Action was unpacked.
			if (e.PropertyName == nameof(Controller.FileHost))
				RemoteFSAccessor.ApplyHostResources(this, Controller.FileHost, "SetVariableActionHost");

			// Writes the rebuilt action back after any controller change, except while
			// OnPropertyChanged is unpacking an action.
			using (ReentrancyGuard.ReentrancyScope scope = _Sync.Enter())
				if (scope.Entered)
					BindingTarget.SetValueOrBind(this, ActionProperty, Controller.Action, SetValueOptions.Current);
		}

		public SetVariableActionEditor()
		{
			this.Controller = new ControllerImpl();
			this.Controller.PropertyChanged += Controller_PropertyChanged;

			InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// FromControl runs outside Test's own try block, so this catch is what reports a
				// failure to obtain the context.
				ProjectContext3 ctx = ProjectContext3.FromControl(this);
				Controller.Test(ctx);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}
	}
}
