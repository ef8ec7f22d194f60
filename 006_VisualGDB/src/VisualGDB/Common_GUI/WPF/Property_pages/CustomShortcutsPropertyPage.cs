/*
 * Edits the project's shortcut list through a list box, a name field, a background checkbox and
 * one shared action editor. Import copies the stored shortcuts into ShortcutItem objects, so edits
 * stay on the page until export. Selecting an item loads it into the fields via Select, and event
 * handlers write field changes back to the selected item. Export first captures the editor's
 * actions for the selected item, then rebuilds the stored list from the items. The Loading flag,
 * set while Select fills the fields, keeps those fills from counting as user edits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.Common_GUI.WPF.CustomActions;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The custom shortcuts of the project: named lists of custom actions that the user runs from
	/// the project's shortcut menu, each optionally in the background, and whether a message is
	/// shown once a shortcut has run.
	/// </summary>
	internal class CustomShortcutsPropertyPage : ActionListPageBase
	{
		/// <summary>
		/// A shortcut being edited on the page.
		/// </summary>
		class ShortcutItem
		{
			public string Name;
			public bool RunInBackground;
			/// <summary>
			/// Starts empty, so a new shortcut never has a null list.
			/// </summary>
			public CustomActionList Actions = new CustomActionList();

			public override string ToString() => string.IsNullOrEmpty(Name) ? "(unnamed shortcut)" : Name;
		}

		/// <summary>
		/// The ListBox's item source; RefreshList re-binds it after adds and removes.
		/// </summary>
		readonly List<ShortcutItem> _Shortcuts = new List<ShortcutItem>();
		readonly ListBox _List = new ListBox { Height = 120 };
		readonly TextBox _Name = new TextBox();
		readonly CheckBox _Background = new CheckBox { Content = "Run in the background", Margin = new Thickness(0, 4, 0, 0) };
		readonly CheckBox _ShowMessage = new CheckBox { Content = "Show a message after a shortcut has run", Margin = new Thickness(0, 8, 0, 0) };
		readonly CustomActionListEditor _Actions;
		/// <summary>
		/// The item the fields currently edit, or null, in which case the fields are disabled.
		/// </summary>
		ShortcutItem _Selected;

		public CustomShortcutsPropertyPage()
		{
			AddHeading("Shortcuts");
			AddElement(_List);

			var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
			var add = new Button { Content = "Add", MinWidth = 70 };
			var remove = new Button { Content = "Remove", MinWidth = 70, Margin = new Thickness(4, 0, 0, 0) };
			add.Click += (s, e) => AddShortcut();
			remove.Click += (s, e) => RemoveShortcut();
			buttons.Children.Add(add);
			buttons.Children.Add(remove);
			AddElement(buttons);

			AddHeading("Name");
			AddElement(_Name);
			AddElement(_Background);
			_Actions = AddActionList("Actions");
			AddElement(_ShowMessage);

			_List.SelectionChanged += (s, e) => Select(_List.SelectedItem as ShortcutItem);
			_Name.TextChanged += (s, e) =>
			{
				if (Loading || _Selected == null)
					return;
				_Selected.Name = _Name.Text;
				// Refresh makes the list re-read ToString, so the new name shows at once.
				_List.Items.Refresh();
				OnChanged();
			};
			_Background.Click += (s, e) =>
			{
				if (_Selected != null)
					_Selected.RunInBackground = _Background.IsChecked == true;
				OnChanged();
			};
			_Actions.Controller.ActionsChanged += () =>
			{
				// Only the selected item's list is replaced, because the action editor reflects
				// that item alone.
				if (!Loading && _Selected != null)
					_Selected.Actions = Save(_Actions);
			};
			_ShowMessage.Click += (s, e) => OnChanged();
			Select(null);
		}

		void Select(ShortcutItem item)
		{
			_Selected = item;
			try
			{
				// While Loading is set, the TextChanged and ActionsChanged handlers ignore the
				// values written below.
				Loading = true;
				_Name.Text = item?.Name ?? "";
				_Background.IsChecked = item?.RunInBackground == true;
				Load(_Actions, item?.Actions);
			}
			finally
			{
				Loading = false;
			}
			// With nothing selected the editors are disabled, so no edit is made without an item
			// to hold it.
			_Name.IsEnabled = _Background.IsEnabled = _Actions.IsEnabled = item != null;
		}

		void AddShortcut()
		{
			var item = new ShortcutItem { Name = "New shortcut" };
			_Shortcuts.Add(item);
			RefreshList();
			// Setting the selection raises SelectionChanged, which loads the new item into the
			// fields before the name is focused and selected for typing.
			_List.SelectedItem = item;
			_Name.Focus();
			_Name.SelectAll();
			OnChanged();
		}

		void RemoveShortcut()
		{
			if (_List.SelectedItem is ShortcutItem item)
			{
				_Shortcuts.Remove(item);
				RefreshList();
				// Rebinding clears the list's selection, and Select(null) also empties and
				// disables the fields.
				Select(null);
				OnChanged();
			}
		}

		void RefreshList()
		{
			// Clearing first forces the ListBox to re-read the same List instance; assigning an
			// unchanged reference would leave the shown items stale.
			_List.ItemsSource = null;
			_List.ItemsSource = _Shortcuts;
		}

		static CustomShortcutSettings GetSettings(object settingsObject)
		{
			var settings = TypedCast.Cast<VisualGDBProjectSettings2>(settingsObject);
			return settings.CustomShortcuts ?? (settings.CustomShortcuts = new CustomShortcutSettings());
		}

		protected override void Import(object settingsObject)
		{
			var shortcuts = GetSettings(settingsObject);
			_Shortcuts.Clear();
			foreach (var shortcut in shortcuts.Shortcuts ?? new List<NamedCustomActionList>())
			{
				var actions = new CustomActionList();
				// Null entries, or entries without a list, become empty shortcuts rather than
				// failing; a null Name shows as "(unnamed shortcut)".
				if (shortcut?.List != null)
					actions.AddRange(shortcut.List);
				_Shortcuts.Add(new ShortcutItem { Name = shortcut?.Name, RunInBackground = shortcut?.RunInBackground == true, Actions = actions });
			}
			_ShowMessage.IsChecked = shortcuts.ShowMessageAfterExecuting;
			RefreshList();
			Select(null);
		}

		protected override void Export(object settingsObject, IProjectServiceHost host)
		{
			var shortcuts = GetSettings(settingsObject);
			// Stores the action editor's current contents in the selected item, even if no change
			// notice reached that item.
			if (_Selected != null)
				_Selected.Actions = Save(_Actions);
			// Items keep their order from the page, and names are written as typed, null included.
			shortcuts.Shortcuts = _Shortcuts.Select(s => new NamedCustomActionList { Name = s.Name, RunInBackground = s.RunInBackground, List = s.Actions }).ToList();
			shortcuts.ShowMessageAfterExecuting = _ShowMessage.IsChecked == true;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x600000;
			public System.Drawing.Image Icon => Properties.Resources.debug_shortcuts;
			public string Title => "Custom shortcuts";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new CustomShortcutsPropertyPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
