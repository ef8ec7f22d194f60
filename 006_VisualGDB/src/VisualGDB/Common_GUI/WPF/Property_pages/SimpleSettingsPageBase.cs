/*
 * Base class for property pages laid out as one scrolling column over VisualGDBProjectSettings2. A
 * subclass calls the Add helpers in display order and keeps the controls they return. Each helper
 * wires its control's edit event to OnChanged. ImportSettings sets _Loading around the subclass's
 * Import, so filling those controls raises no SettingsChanged. ExportSettings passes the settings
 * and host to Export, and TryUpdateProjectContext stores the context as ProjectContext for
 * subclasses.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// A property page that is a column of labelled fields (check boxes, text boxes, drop-down
	/// lists) over the project settings. Edits made by the user are reported as settings changes;
	/// filling the fields on import is not.
	/// </summary>
	internal abstract class SimpleSettingsPageBase : UserControl, IWpfHost, IPropertyPage
	{
		readonly StackPanel _Panel = new StackPanel { Margin = new Thickness(8) };
		/// <summary>
		/// Set only during Import. The finally block clears it even when Import throws, so later
		/// edits still report changes.
		/// </summary>
		bool _Loading;

		protected SimpleSettingsPageBase()
		{
			Content = new ScrollViewer { Content = _Panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		}

		public UIElement WPFControl => this;
		public System.Windows.Forms.Control Control => null;
		public AutoSizeKind AutoSizeMode => AutoSizeKind.GrowAndShrink;
		public event SettingsChangedHandler SettingsChanged;

		protected ProjectContext3 ProjectContext { get; private set; }

		protected void OnChanged()
		{
			if (!_Loading)
				SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
		}

		protected void AddHeading(string text)
		{
			_Panel.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 4) });
		}

		protected void AddNote(string text)
		{
			_Panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) });
		}

		protected CheckBox AddCheck(string text, bool threeState = false)
		{
			// With threeState, IsChecked can also be null, which the subclass has to map to its
			// setting.
			var box = new CheckBox { Content = text, IsThreeState = threeState, Margin = new Thickness(0, 4, 0, 0) };
			box.Click += (s, e) => OnChanged();
			_Panel.Children.Add(box);
			return box;
		}

		protected TextBox AddText(string label, bool multiline = false)
		{
			_Panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) });
			var box = new TextBox();
			if (multiline)
			{
				box.AcceptsReturn = true;
				box.TextWrapping = TextWrapping.Wrap;
				box.MinHeight = 60;
				box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			}
			box.TextChanged += (s, e) => OnChanged();
			_Panel.Children.Add(box);
			return box;
		}

		protected ComboBox AddCombo(string label, params object[] items)
		{
			_Panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) });
			var combo = new ComboBox { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
			foreach (var item in items)
				combo.Items.Add(item);
			combo.SelectionChanged += (s, e) => OnChanged();
			_Panel.Children.Add(combo);
			return combo;
		}

		/// <summary>
		/// Lines of a multi-line text box, trimmed, without empty ones; null when there are none.
		/// </summary>
		protected static string[] GetLines(TextBox box)
		{
			// Splitting on '\n' and then trimming also removes the '\r' of Windows line endings.
			// For example, "a\r\n\r\n b " gives "a", "" and "b" after trimming, then "a" and "b"
			// once empty lines are dropped.
			var lines = Array.FindAll(Array.ConvertAll((box.Text ?? "").Split('\n'), l => l.Trim()), l => l != "");
			return lines.Length == 0 ? null : lines;
		}

		/// <summary>
		/// Shows lines for editing: null gives an empty box, which GetLines reads back as null.
		/// </summary>
		protected static string JoinLines(string[] lines) => lines == null ? "" : string.Join(Environment.NewLine, lines);

		protected static string NullIfEmpty(TextBox box) => string.IsNullOrWhiteSpace(box.Text) ? null : box.Text.Trim();

		public void ImportSettings(object settings, object context)
		{
			try
			{
				_Loading = true;
				Import(TypedCast.Cast<VisualGDBProjectSettings2>(settings));
			}
			finally
			{
				_Loading = false;
			}
		}

		public void ExportSettings(object settings, IProjectServiceHost host)
		{
			Export(TypedCast.Cast<VisualGDBProjectSettings2>(settings), host);
		}

		protected abstract void Import(VisualGDBProjectSettings2 settings);
		protected abstract void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host);

		/// <summary>
		/// Always returns true; subclasses read the stored context through ProjectContext.
		/// </summary>
		public bool TryUpdateProjectContext(ProjectContext3 context, ComponentPair components)
		{
			ProjectContext = context;
			return true;
		}
	}
}
