using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Common_GUI.WPF.CustomActions;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// A property page made of custom action lists (what runs before or after building, debugging
	/// and so on), each under its heading, followed by any other settings of the page. Edits in
	/// any list are reported as settings changes.
	/// </summary>
	internal abstract class ActionListPageBase : UserControl, IWpfHost, IPropertyPage
	{
		readonly StackPanel _Panel = new StackPanel { Margin = new Thickness(8) };
		bool _ImportInProgress;

		protected ActionListPageBase()
		{
			Content = new ScrollViewer { Content = _Panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		}

		protected ProjectContext3 ProjectContext { get; private set; }

		public UIElement WPFControl => this;
		public System.Windows.Forms.Control Control => null;
		public AutoSizeKind AutoSizeMode => AutoSizeKind.GrowAndShrink;
		public event SettingsChangedHandler SettingsChanged;

		/// <summary>
		/// Adds a heading and an action list editor for one list of the page.
		/// </summary>
		protected CustomActionListEditor AddActionList(string title)
		{
			AddHeading(title);
			var editor = new CustomActionListEditor { MinHeight = 80, Margin = new Thickness(0, 0, 0, 8) };
			editor.Controller.ActionsChanged += OnChanged;
			_Panel.Children.Add(editor);
			return editor;
		}

		protected void AddHeading(string title)
		{
			_Panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) });
		}

		protected void AddElement(UIElement element)
		{
			_Panel.Children.Add(element);
		}

		/// <summary>
		/// Reports a change made by the user (changes made while importing are not reported).
		/// </summary>
		protected void OnChanged()
		{
			if (!_ImportInProgress && !Loading)
				SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
		}

		/// <summary>
		/// Set while the page fills its controls itself, so that filling them is not reported as
		/// a change.
		/// </summary>
		protected bool Loading { get; set; }

		/// <summary>
		/// Shows a copy of the list, so the settings change only when the page is exported.
		/// </summary>
		protected static void Load(CustomActionListEditor editor, CustomActionList list)
		{
			var copy = new CustomActionList();
			if (list != null)
				copy.AddRange(list);
			editor.Controller.SetRawActions(copy);
		}

		protected static CustomActionList Save(CustomActionListEditor editor)
		{
			return editor.Controller.ToActionList();
		}

		/// <summary>
		/// The folder relative action paths (scripts, property sheets) are given from: the folder
		/// of the project settings.
		/// </summary>
		protected string SettingsDirectory
		{
			get
			{
				string file = ((ProjectInfo2)ProjectContext)?.ProjectSettings2?.SavedFileName;
				return string.IsNullOrEmpty(file) ? null : Path.GetDirectoryName(file);
			}
		}

		public void ImportSettings(object settings, object context)
		{
			try
			{
				_ImportInProgress = true;
				Import(settings);
			}
			finally
			{
				_ImportInProgress = false;
			}
		}

		public void ExportSettings(object settings, IProjectServiceHost host)
		{
			Export(settings, host);
		}

		protected abstract void Import(object settings);
		protected abstract void Export(object settings, IProjectServiceHost host);

		public bool TryUpdateProjectContext(ProjectContext3 context, ComponentPair components)
		{
			ProjectContext = context;
			foreach (var editor in _Panel.Children)
				if (editor is CustomActionListEditor e)
					e.BaseDirectory = SettingsDirectory;
			return true;
		}
	}
}
