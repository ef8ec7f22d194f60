using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Data;
using BSPEngine;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// What the debug method settings page offers to the settings editors (configurators) of the
	/// debug methods it hosts: the selected MCU, the project directory, the project type's debug
	/// context, command line editing, message boxes, COM port listing, searchable combo boxes and
	/// the page's styles.
	/// </summary>
	internal class DebugMethodHost : IBSPConfiguratorHost2
	{
		// The page, as the source of its styles; null for a host without a page (a debug session's).
		readonly IConfiguratorResources _Control;
		readonly ProjectContext4 _ProjectContext;

		public DebugMethodHost(LoadedBSP.ConfiguredMCU mcu, IConfiguratorResources control, IAdvancedProjectDebugContext context, ProjectContext4 optionalProjectContext)
		{
			MCU = mcu;
			_Control = control;
			AdvancedModeContext = context;
			_ProjectContext = optionalProjectContext;
		}

		public LoadedBSP.ConfiguredMCU MCU { get; }

		public IAdvancedProjectDebugContext AdvancedModeContext { get; }

		public string ProjectDirectory => _ProjectContext?.ProjectDirectory;

		public ICommandLineHelper CommandLineHelper { get; } = new CommandLineEditor();

		public IBasicGUIService GUIService { get; } = new MessageBoxService();

		public void ReportException(Exception ex) => MessageDialogs.HandleException(ex);

		public COMPortInfo[] GetAvailableCOMPorts() => EnumerateCOMPorts();

		/// <summary>
		/// The serial ports of the machine, in name order.
		/// </summary>
		public static COMPortInfo[] EnumerateCOMPorts() => PortEnumerator.GetAvailablePorts();

		/// <summary>
		/// Gives a configurator's control the styles of the page, so that it looks like the page.
		/// </summary>
		public void InstallStyles(object control)
		{
			var resources = _Control?.LoadConfiguratorResources();
			if (resources == null)
				return;
			if (control is FrameworkElement element && !element.Resources.MergedDictionaries.Contains(resources))
				element.Resources.MergedDictionaries.Add(resources);
		}

		/// <summary>
		/// Makes a combo box show only the items that the filter accepts for the typed text.
		/// </summary>
		public void MakeSearchableComboBox(object comboBox, SearchFilter filter, object popupFooter = null)
		{
			if (filter == null)
				return;
			if (comboBox is System.Windows.Controls.ComboBox wpfBox)
				MakeSearchable(wpfBox, filter);
			else if (comboBox is System.Windows.Forms.ComboBox formsBox)
				MakeSearchable(formsBox, filter);
		}

		static void MakeSearchable(System.Windows.Controls.ComboBox box, SearchFilter filter)
		{
			box.IsEditable = true;
			box.IsTextSearchEnabled = false;
			box.StaysOpenOnEdit = true;
			box.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler((s, e) =>
			{
				string text = box.Text;
				var selected = box.SelectedItem;
				// Typing the selected item's own text shows every item again.
				if (string.IsNullOrEmpty(text) || (selected != null && selected.ToString() == text))
					box.Items.Filter = null;
				else
				{
					box.Items.Filter = item => filter(item, text);
					if (box.IsKeyboardFocusWithin)
						box.IsDropDownOpen = true;
				}
			}));
			box.DropDownClosed += (s, e) => box.Items.Filter = null;
		}

		static void MakeSearchable(System.Windows.Forms.ComboBox box, SearchFilter filter)
		{
			var all = box.Items.Cast<object>().ToArray();
			box.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
			box.TextUpdate += (s, e) =>
			{
				string text = box.Text;
				int caret = box.SelectionStart;
				box.BeginUpdate();
				try
				{
					box.Items.Clear();
					box.Items.AddRange(string.IsNullOrEmpty(text) ? all : all.Where(i => filter(i, text)).ToArray());
				}
				finally
				{
					box.EndUpdate();
				}
				box.Text = text;
				box.SelectionStart = Math.Min(caret, text.Length);
				if (box.Items.Count > 0 && box.Focused)
					box.DroppedDown = true;
			};
		}

		/// <summary>
		/// Reads and changes options of a command line ("-f file", "-ffile", "--opt value",
		/// "--opt=value").
		/// </summary>
		class CommandLineEditor : ICommandLineHelper
		{
			public string[] SplitCommandLine(string commandLine, bool stripQuotes)
			{
				return Split(commandLine).Select(t => stripQuotes ? Unquote(t.Text) : t.Text).ToArray();
			}

			public string ExtractOption(string commandLine, CommandLineOption option)
			{
				var tokens = Split(commandLine);
				int index = FindOption(tokens, option, out string inlineValue);
				if (index < 0)
					return null;
				if (option.Type == CommandLineOptionType.NoArgument)
					return option.Name;
				if (inlineValue != null)
					return Unquote(inlineValue);
				return index + 1 < tokens.Count ? Unquote(tokens[index + 1].Text) : null;
			}

			/// <summary>
			/// Sets the option to the value: the existing occurrence is changed, or the option is
			/// added at the end. A null value removes the option (with its argument).
			/// </summary>
			public string ReplaceOption(string commandLine, CommandLineOption option, string newValue)
			{
				commandLine = commandLine ?? "";
				var tokens = Split(commandLine);
				int index = FindOption(tokens, option, out string inlineValue);

				string replacement = null;
				if (newValue != null)
				{
					if (option.Type == CommandLineOptionType.NoArgument)
						replacement = option.Name;
					else
						replacement = option.Name + " " + Quote(newValue);
				}

				if (index < 0)
				{
					if (replacement == null)
						return commandLine;
					return commandLine.Length == 0 ? replacement : commandLine.TrimEnd() + " " + replacement;
				}

				int start = tokens[index].Start;
				int end = tokens[index].End;
				if (option.Type == CommandLineOptionType.ArgumentFollows && inlineValue == null && index + 1 < tokens.Count)
					end = tokens[index + 1].End;

				if (replacement == null)
				{
					// The blank after the removed option goes with it.
					while (end < commandLine.Length && commandLine[end] == ' ')
						end++;
					return (commandLine.Substring(0, start) + commandLine.Substring(end)).TrimEnd();
				}
				return commandLine.Substring(0, start) + replacement + commandLine.Substring(end);
			}

			struct Token
			{
				public string Text;
				public int Start, End;
			}

			static List<Token> Split(string commandLine)
			{
				var result = new List<Token>();
				if (string.IsNullOrEmpty(commandLine))
					return result;
				int i = 0;
				while (i < commandLine.Length)
				{
					while (i < commandLine.Length && char.IsWhiteSpace(commandLine[i]))
						i++;
					if (i >= commandLine.Length)
						break;
					int start = i;
					bool quoted = false;
					while (i < commandLine.Length && (quoted || !char.IsWhiteSpace(commandLine[i])))
					{
						if (commandLine[i] == '"')
							quoted = !quoted;
						i++;
					}
					result.Add(new Token { Text = commandLine.Substring(start, i - start), Start = start, End = i });
				}
				return result;
			}

			static int FindOption(List<Token> tokens, CommandLineOption option, out string inlineValue)
			{
				inlineValue = null;
				if (string.IsNullOrEmpty(option.Name))
					return -1;
				for (int i = 0; i < tokens.Count; i++)
				{
					string text = tokens[i].Text;
					if (text == option.Name)
						return i;
					if (option.Type == CommandLineOptionType.ArgumentFollows && text.StartsWith(option.Name, StringComparison.Ordinal) && text.Length > option.Name.Length)
					{
						// "--opt=value" for long options, "-fvalue" for short ones.
						string rest = text.Substring(option.Name.Length);
						if (option.Name.StartsWith("--") && rest.StartsWith("="))
							rest = rest.Substring(1);
						else if (option.Name.StartsWith("--"))
							continue;
						inlineValue = rest;
						return i;
					}
				}
				return -1;
			}

			static string Unquote(string text)
			{
				if (text != null && text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
					return text.Substring(1, text.Length - 2);
				return text;
			}

			static string Quote(string text)
			{
				if (text.Length == 0 || text.Any(char.IsWhiteSpace))
					return "\"" + text.Replace("\"", "\\\"") + "\"";
				return text;
			}
		}

		/// <summary>
		/// Message boxes and the diagnostics log for the configurators.
		/// </summary>
		class MessageBoxService : IBasicGUIService
		{
			public bool Prompt(string text, System.Windows.Forms.MessageBoxIcon icon = System.Windows.Forms.MessageBoxIcon.Question)
			{
				switch (icon)
				{
					case System.Windows.Forms.MessageBoxIcon.Error:
						return MessageDialogs.AskError(text);
					case System.Windows.Forms.MessageBoxIcon.Warning:
						return MessageDialogs.AskWarning(text);
					case System.Windows.Forms.MessageBoxIcon.Information:
						return MessageDialogs.AskInfo(text);
					default:
						return MessageDialogs.AskYesNo(text);
				}
			}

			public void Report(string text, System.Windows.Forms.MessageBoxIcon icon = System.Windows.Forms.MessageBoxIcon.Asterisk)
			{
				switch (icon)
				{
					case System.Windows.Forms.MessageBoxIcon.Error:
						MessageDialogs.ShowError(text);
						break;
					case System.Windows.Forms.MessageBoxIcon.Warning:
						MessageDialogs.ShowWarning(text);
						break;
					default:
						MessageDialogs.ShowInfo(text);
						break;
				}
			}

			public System.Windows.Forms.DialogResult AbortRetryIgnore(string text) => MessageDialogs.AskAbortRetryIgnore(text);

			public void LogToDiagnosticsConsole(string line) => Logger.Diagnostics.WriteLine(line);
		}
	}
}
