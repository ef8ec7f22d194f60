using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// The designer view of a .clang-format file: the style's settings as an editable list, with
	/// buttons to open the file as text, to reload it after it was edited as text, and to apply the
	/// style to the open source files. The document pane behind it (IBackend) owns the text buffer.
	/// </summary>
	internal class ClangFormatEditorControl : UserControl
	{
		/// <summary>The document pane the designer edits the style file through.</summary>
		public interface IBackend
		{
			System.Windows.Forms.IWin32Window OwnerWindow { get; }
			Dictionary<string, string> BuiltInStyles { get; }
			string StyleFilePath { get; }
			IRunningDocument[] GetRunningDocuments();
			string GetStyleAsText();
		}

		/// <summary>An open source file the style can be applied to.</summary>
		public interface IRunningDocument
		{
			void ApplyStyle(string text);
		}

		/// <summary>One editable setting: its path in the file (Section.Key) and its value.</summary>
		public class SettingRow
		{
			internal ClangFormatConfiguration.ConfigEntry.ScalarEntry Entry;
			public string Name { get; internal set; }

			public string Value
			{
				get { return Entry.Value; }
				set
				{
					if (Entry.Value == value)
						return;
					Entry.Value = value;
					Changed?.Invoke(this, EventArgs.Empty);
				}
			}

			internal event EventHandler Changed;
		}

		/// <summary>The configuration shown in the designer and whether the file changed under it.</summary>
		public class ControllerImpl : VelmeNex.WPF.Basics.NotifyPropertyChangedImpl
		{
			ClangFormatConfiguration _Configuration;
			bool _ReparsePending;

			public ObservableCollection<SettingRow> Settings { get; } = new ObservableCollection<SettingRow>();

			/// <summary>Raised after the user changed a setting; the pane then writes the file.</summary>
			public event EventHandler SettingChanged;

			/// <summary>True when the file was edited as text since the designer loaded it.</summary>
			public bool ReparsePending
			{
				get { return _ReparsePending; }
				set
				{
					_ReparsePending = value;
					OnPropertyChanged(nameof(ReparsePending));
				}
			}

			/// <summary>Shows a configuration that was read from the file.</summary>
			public void AttachConfigurationObject(ClangFormatConfiguration configuration)
			{
				_Configuration = configuration;
				Settings.Clear();
				if (configuration != null)
					AddRows(configuration.Entries, null);
			}

			void AddRows(IEnumerable<ClangFormatConfiguration.ConfigEntry> entries, string prefix)
			{
				foreach (var entry in entries)
				{
					string name = prefix == null ? entry.Key : prefix + "." + entry.Key;
					if (entry is ClangFormatConfiguration.ConfigEntry.ScalarEntry scalar)
					{
						var row = new SettingRow { Entry = scalar, Name = name };
						row.Changed += (s, e) => SettingChanged?.Invoke(this, EventArgs.Empty);
						Settings.Add(row);
					}
					else if (entry is ClangFormatConfiguration.ConfigEntry.SectionEntry section)
						AddRows(section.Children, name);
				}
			}

			/// <summary>The configuration with the user's edits, to be written back to the file.</summary>
			public ClangFormatConfiguration GetConfigurationObjectForSaving()
			{
				return _Configuration ?? throw new InvalidOperationException("No clang-format configuration is loaded");
			}
		}

		readonly IBackend _Backend;
		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
		readonly Button _Reparse = new Button { Content = "Reload from text", Margin = new Thickness(2) };

		public ControllerImpl Controller { get; } = new ControllerImpl();

		/// <summary>The user asked to open the file in the text editor.</summary>
		public event EventHandler OpenAsTextClicked;

		/// <summary>The user asked to read the file again after it was edited as text.</summary>
		public event EventHandler ReparseRequested;

		public ClangFormatEditorControl(IBackend backend)
		{
			_Backend = backend ?? throw new ArgumentNullException(nameof(backend));

			var openAsText = new Button { Content = "Open as text", Margin = new Thickness(2) };
			openAsText.Click += (s, e) => OpenAsTextClicked?.Invoke(this, EventArgs.Empty);
			_Reparse.Click += (s, e) => ReparseRequested?.Invoke(this, EventArgs.Empty);
			var apply = new Button { Content = "Format open files with this style", Margin = new Thickness(2) };
			apply.Click += (s, e) => ApplyToRunningDocuments();

			var buttons = new StackPanel { Orientation = Orientation.Horizontal };
			buttons.Children.Add(openAsText);
			buttons.Children.Add(_Reparse);
			buttons.Children.Add(apply);

			var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false };
			grid.Columns.Add(new DataGridTextColumn { Header = "Setting", Binding = new Binding(nameof(SettingRow.Name)), IsReadOnly = true });
			grid.Columns.Add(new DataGridTextColumn { Header = "Value", Binding = new Binding(nameof(SettingRow.Value)) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus } });
			grid.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ControllerImpl.Settings)) { Source = Controller });

			var panel = new DockPanel();
			DockPanel.SetDock(buttons, Dock.Top);
			DockPanel.SetDock(_Status, Dock.Top);
			panel.Children.Add(buttons);
			panel.Children.Add(_Status);
			panel.Children.Add(grid);
			Content = panel;

			Controller.PropertyChanged += (s, e) => UpdateStatus();
			UpdateStatus();
		}

		void UpdateStatus()
		{
			_Reparse.IsEnabled = Controller.ReparsePending;
			string styles = _Backend.BuiltInStyles == null || _Backend.BuiltInStyles.Count == 0 ? "" : "\nBuilt-in styles: " + string.Join(", ", _Backend.BuiltInStyles.Keys);
			_Status.Text = (_Backend.StyleFilePath ?? "") + (Controller.ReparsePending ? "\nThe file was edited as text. Reload it to see the changes here." : "") + styles;
		}

		void ApplyToRunningDocuments()
		{
			try
			{
				var documents = _Backend.GetRunningDocuments();
				if (documents == null || documents.Length == 0)
					return;
				string style = _Backend.GetStyleAsText();
				foreach (var document in documents)
					document.ApplyStyle(style);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "clang-format", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
	}
}
