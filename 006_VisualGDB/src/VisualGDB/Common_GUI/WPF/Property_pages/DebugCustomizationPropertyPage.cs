using System;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.Common_GUI.WPF.CustomActions;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The custom actions of debugging (before the debug session starts, after it has started and
	/// when it stops) and how a running program is stopped: gdb's default, Ctrl+C, or a command of
	/// one's own. It edits the settings of a debugger setup when the page is opened for one,
	/// otherwise the project's.
	/// </summary>
	internal class DebugCustomizationPropertyPage : ActionListPageBase
	{
		readonly CustomActionListEditor _PreDebug, _PostDebug, _DebugStop;
		readonly ComboBox _BreakMode = new ComboBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
		readonly TextBox _BreakCommand = new TextBox { Margin = new Thickness(0, 4, 0, 0) };
		CommandLineAction _OriginalBreakCommand;

		public DebugCustomizationPropertyPage()
		{
			_PreDebug = AddActionList("Before starting the debug session");
			_PostDebug = AddActionList("After the debug session has started");
			_DebugStop = AddActionList("When the debug session ends");

			AddHeading("Stopping the program");
			foreach (InferiorBreakMode mode in Enum.GetValues(typeof(InferiorBreakMode)))
				_BreakMode.Items.Add(mode);
			_BreakMode.SelectionChanged += (s, e) => OnChanged();
			AddElement(_BreakMode);
			AddElement(new TextBlock { Text = "Custom command that stops the program (optional):", Margin = new Thickness(0, 8, 0, 0) });
			_BreakCommand.TextChanged += (s, e) => OnChanged();
			AddElement(_BreakCommand);
		}

		static DebugCustomizationSettings GetSettings(object settingsObject)
		{
			if (settingsObject is AlternateDebuggerSetup setup)
				return setup.CustomDebug ?? (setup.CustomDebug = new DebugCustomizationSettings());
			var settings = TypedCast.Cast<VisualGDBProjectSettings2>(settingsObject);
			return settings.CustomDebug ?? (settings.CustomDebug = new DebugCustomizationSettings());
		}

		protected override void Import(object settingsObject)
		{
			var custom = GetSettings(settingsObject);
			Load(_PreDebug, custom.PreDebugActions);
			Load(_PostDebug, custom.PostDebugActions);
			Load(_DebugStop, custom.DebugStopActions);
			_BreakMode.SelectedItem = custom.BreakMode;
			_OriginalBreakCommand = custom.CustomBreakCommand;
			_BreakCommand.Text = custom.CustomBreakCommand?.CommandLine?.Trim() ?? "";
		}

		protected override void Export(object settingsObject, IProjectServiceHost host)
		{
			var custom = GetSettings(settingsObject);
			custom.PreDebugActions = Save(_PreDebug);
			custom.PostDebugActions = Save(_PostDebug);
			custom.DebugStopActions = Save(_DebugStop);
			if (_BreakMode.SelectedItem is InferiorBreakMode mode)
				custom.BreakMode = mode;
			custom.CustomBreakCommand = MakeCommand(_OriginalBreakCommand, _BreakCommand.Text);
		}

		/// <summary>
		/// The command typed as "program arguments" (a quoted program may contain spaces); the rest
		/// of the original command (host, working directory...) is kept. Empty text means none.
		/// </summary>
		static CommandLineAction MakeCommand(CommandLineAction original, string text)
		{
			text = text?.Trim();
			if (string.IsNullOrEmpty(text))
				return null;
			if (original != null && original.CommandLine?.Trim() == text)
				return original;

			string program, arguments;
			if (text.StartsWith("\""))
			{
				int end = text.IndexOf('"', 1);
				program = end < 0 ? text.Trim('"') : text.Substring(1, end - 1);
				arguments = end < 0 ? "" : text.Substring(end + 1).Trim();
			}
			else
			{
				int space = text.IndexOf(' ');
				program = space < 0 ? text : text.Substring(0, space);
				arguments = space < 0 ? "" : text.Substring(space + 1).Trim();
			}

			var command = original?.Clone() ?? new CommandLineAction();
			command.Command = program;
			command.Arguments = arguments;
			return command;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x380000;
			public System.Drawing.Image Icon => Properties.Resources.custom_debug_32;
			public string Title => "Custom debug steps";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new DebugCustomizationPropertyPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
