/*
 * Edits the list of additional debugger setups by implementing IPropertyPage directly rather than
 * through a page base class. ImportSettings keeps the settings object, clones each stored setup
 * into _Setups and shows them as Row items. Selecting a row loads that setup into the detail
 * fields via Select. Each field's change handler goes through Edit, which writes the value into
 * the selected clone and raises SettingsChanged. Add, Copy and Remove change _Setups and rebuild
 * the rows. ExportSettings checks that every setup has a command name, then stores the list, or
 * null when it is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The additional debugger setups of the project: alternative ways to debug it (another debug
	/// method, attaching to a running system...) that appear as commands of their own. A new setup
	/// starts as a copy of the project's main debug settings; each has a command name, a
	/// description, an optional target name and the targets it applies to.
	/// </summary>
	internal class DebuggerSetupsSettingsPage : UserControl, IWpfHost, IPropertyPage
	{
		/// <summary>
		/// A setup in the list, shown by its command name.
		/// </summary>
		class Row
		{
			public readonly AlternateDebuggerSetup Setup;
			public Row(AlternateDebuggerSetup setup) { Setup = setup; }
			/// <summary>
			/// The list shows this text, so a blank command name still gives a visible row.
			/// </summary>
			public override string ToString() => string.IsNullOrEmpty(Setup.CommandName) ? "(unnamed setup)" : Setup.CommandName;
		}

		readonly List<AlternateDebuggerSetup> _Setups = new List<AlternateDebuggerSetup>();
		readonly ListBox _List = new ListBox { Height = 140 };
		readonly TextBox _Name = new TextBox();
		readonly TextBox _Description = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 50 };
		readonly TextBox _TargetOverride = new TextBox();
		readonly TextBox _SpecificTargets = new TextBox();
		readonly CheckBox _EmbeddedAttach = new CheckBox { Content = "Attach to a running embedded system instead of programming it", Margin = new Thickness(0, 8, 0, 0) };
		readonly StackPanel _Details = new StackPanel();
		/// <summary>
		/// Set by ImportSettings, and null until the first import; AddSetup passes its Debug
		/// settings when creating a new setup.
		/// </summary>
		VisualGDBProjectSettings2 _MainSettings;
		AlternateDebuggerSetup _Selected;
		/// <summary>
		/// True while Select fills the fields, so Edit ignores the change events this raises.
		/// </summary>
		bool _Loading;

		public DebuggerSetupsSettingsPage()
		{
			var panel = new StackPanel { Margin = new Thickness(8) };
			panel.Children.Add(new TextBlock { Text = "Debugger setups", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
			panel.Children.Add(_List);

			var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
			var add = new Button { Content = "Add", MinWidth = 70 };
			var copy = new Button { Content = "Copy", MinWidth = 70, Margin = new Thickness(4, 0, 0, 0) };
			var remove = new Button { Content = "Remove", MinWidth = 70, Margin = new Thickness(4, 0, 0, 0) };
			add.Click += (s, e) => AddSetup(null);
			copy.Click += (s, e) => { if (_Selected != null) AddSetup(_Selected); };
			remove.Click += (s, e) => RemoveSetup();
			buttons.Children.Add(add);
			buttons.Children.Add(copy);
			buttons.Children.Add(remove);
			panel.Children.Add(buttons);

			AddField("Command name:", _Name);
			AddField("Description:", _Description);
			AddField("Target name (optional; replaces the one of the main debug settings):", _TargetOverride);
			AddField("Applies to targets (separated by ';'; empty: all targets):", _SpecificTargets);
			_Details.Children.Add(_EmbeddedAttach);
			panel.Children.Add(_Details);
			Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

			_List.SelectionChanged += (s, e) => Select((_List.SelectedItem as Row)?.Setup);
			// Only the name change refreshes the list, since rows show the command name.
			_Name.TextChanged += (s, e) => Edit(x => x.CommandName = _Name.Text, true);
			_Description.TextChanged += (s, e) => Edit(x => x.Description = _Description.Text, false);
			// A blank target name is stored as null and others are trimmed, so "  board1 " becomes
			// "board1".
			_TargetOverride.TextChanged += (s, e) => Edit(x => x.TargetOverride = string.IsNullOrWhiteSpace(_TargetOverride.Text) ? null : _TargetOverride.Text.Trim(), false);
			_SpecificTargets.TextChanged += (s, e) => Edit(x => x.SpecificTargets = SplitTargets(_SpecificTargets.Text), false);
			_EmbeddedAttach.Click += (s, e) => Edit(x => x.EmbeddedAttach = _EmbeddedAttach.IsChecked == true, false);
			Select(null);
		}

		void AddField(string label, Control control)
		{
			_Details.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) });
			_Details.Children.Add(control);
		}

		static string[] SplitTargets(string text)
		{
			// Example: "a; b;;" gives ["a", "b"], while text with no names gives null, which the
			// label describes as all targets.
			var targets = (text ?? "").Split(';').Select(t => t.Trim()).Where(t => t != "").ToArray();
			return targets.Length == 0 ? null : targets;
		}

		public UIElement WPFControl => this;
		/// <summary>
		/// No Windows Forms control is offered; the page is shown through WPFControl.
		/// </summary>
		public System.Windows.Forms.Control Control => null;
		public AutoSizeKind AutoSizeMode => AutoSizeKind.GrowAndShrink;
		public event SettingsChangedHandler SettingsChanged;

		void Edit(Action<AlternateDebuggerSetup> change, bool refreshList)
		{
			// Field changes made with nothing selected, or made by Select itself, are not stored.
			if (_Loading || _Selected == null)
				return;
			change(_Selected);
			if (refreshList)
				_List.Items.Refresh();
			// Every stored edit tells the host that the settings changed, with no option flags.
			SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
		}

		void Select(AlternateDebuggerSetup setup)
		{
			_Selected = setup;
			try
			{
				_Loading = true;
				_Name.Text = setup?.CommandName ?? "";
				_Description.Text = setup?.Description ?? "";
				_TargetOverride.Text = setup?.TargetOverride ?? "";
				_SpecificTargets.Text = setup?.SpecificTargets == null ? "" : string.Join(";", setup.SpecificTargets);
				_EmbeddedAttach.IsChecked = setup?.EmbeddedAttach == true;
			}
			finally
			{
				_Loading = false;
			}
			// With no setup selected, the detail fields are disabled.
			_Details.IsEnabled = setup != null;
		}

		/// <summary>
		/// Adds a copy of the given setup, or with none, a setup with a copy of the project's
		/// main debug settings.
		/// </summary>
		void AddSetup(AlternateDebuggerSetup template)
		{
			AlternateDebuggerSetup setup;
			if (template != null)
			{
				// The template is cloned and " (copy)" is appended to its name, so "Attach"
				// becomes "Attach (copy)".
				setup = template.Clone();
				setup.CommandName = template.CommandName + " (copy)";
			}
			else
			{
				// Passes the main debug settings to Clone, or null before any import.
				setup = new AlternateDebuggerSetup { CommandName = "New debugger setup" }.Clone(_MainSettings?.Debug);
			}
			_Setups.Add(setup);
			RefreshList();
			// RefreshList creates new Row objects, so the row is found by its setup; selecting it
			// runs Select through SelectionChanged.
			_List.SelectedItem = _List.Items.OfType<Row>().FirstOrDefault(r => r.Setup == setup);
			_Name.Focus();
			_Name.SelectAll();
			SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
		}

		void RemoveSetup()
		{
			if (_Selected == null)
				return;
			// The selected setup is the one removed, since Select tracks the list selection.
			_Setups.Remove(_Selected);
			RefreshList();
			Select(null);
			SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
		}

		void RefreshList()
		{
			// Rows are rebuilt on each call, which also drops the current selection.
			_List.ItemsSource = _Setups.Select(setup => new Row(setup)).ToList();
		}

		public void ImportSettings(object settingsObject, object pendingChanges)
		{
			_MainSettings = TypedCast.Cast<VisualGDBProjectSettings2>(settingsObject);
			_Setups.Clear();
			// Copies are edited, so the settings change only when the page is exported.
			foreach (var setup in _MainSettings.DebuggerSetups ?? new AlternateDebuggerSetup[0])
				if (setup != null)
					_Setups.Add(setup.Clone());
			RefreshList();
			Select(null);
		}

		public void ExportSettings(object settingsObject, IProjectServiceHost host)
		{
			var settings = TypedCast.Cast<VisualGDBProjectSettings2>(settingsObject);
			foreach (var setup in _Setups)
				if (string.IsNullOrWhiteSpace(setup.CommandName))
					throw new Exception("Every debugger setup needs a command name");
			// An empty list is stored as null rather than as an empty array.
			settings.DebuggerSetups = _Setups.Count == 0 ? null : _Setups.ToArray();
		}

		public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair ctx2)
		{
			// The page uses no project context, so this always reports success.
			return true;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x3C0000;
			public System.Drawing.Image Icon => Properties.Resources.debug_settings;
			public string Title => "Debugger setups";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new DebuggerSetupsSettingsPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
