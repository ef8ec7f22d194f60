using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Lists the Arduino libraries the sketch's code model knows, with the ones the sketch uses
	/// checked; the libraries checked or unchecked by the user are the changes the project applies
	/// (includes added to or removed from the main sketch).
	/// </summary>
	internal partial class ArduinoLibrariesWindow : Window
	{
		public readonly ControllerImpl Controller;

		public ArduinoLibrariesWindow(ArduinoProject2 project)
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(project);
			VisualGDB.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);
			Loaded += (s, e) => txtName.Focus();
		}

		void OK_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			const string AllCategories = "All libraries";

			readonly LibraryWrapper[] _AllLibraries;
			string _Filter;
			string _SelectedCategory = AllCategories;
			LibraryWrapper[] _FilteredLibraries;

			public ControllerImpl(ArduinoProject2 project)
			{
				var model = project.CodeModel;
				var used = new HashSet<string>(model.Libraries.EnsureNotNull().Where(l => l.SourceDirectory != null).Select(l => NormalizePath(l.SourceDirectory)), StringComparer.InvariantCultureIgnoreCase);
				_AllLibraries = model.KnownLibraries.EnsureNotNull()
					.Select(l => new LibraryWrapper(l, used.Contains(NormalizePath(l.SrcFolder)) || used.Contains(NormalizePath(l.Folder))))
					.OrderBy(l => l.Name, StringComparer.InvariantCultureIgnoreCase)
					.ToArray();
				Categories = new[] { AllCategories }.Concat(_AllLibraries.Select(l => l.Library.Category).Where(c => !string.IsNullOrEmpty(c)).Distinct(StringComparer.InvariantCultureIgnoreCase).OrderBy(c => c)).ToArray();
				ApplyFilter();
			}

			static string NormalizePath(string path) => path == null ? null : PathUtils.NormalizePath(path).TrimEnd('\\', '/');

			public string[] Categories { get; }

			public string SelectedCategory
			{
				get => _SelectedCategory;
				set { _SelectedCategory = value; OnPropertyChanged(nameof(SelectedCategory)); ApplyFilter(); }
			}

			public string Filter
			{
				get => _Filter;
				set { _Filter = value; OnPropertyChanged(nameof(Filter)); ApplyFilter(); }
			}

			public LibraryWrapper[] FilteredLibraries
			{
				get => _FilteredLibraries;
				private set { _FilteredLibraries = value; OnPropertyChanged(nameof(FilteredLibraries)); }
			}

			void ApplyFilter()
			{
				FilteredLibraries = _AllLibraries
					.Where(l => _SelectedCategory == AllCategories || string.Equals(l.Library.Category, _SelectedCategory, StringComparison.InvariantCultureIgnoreCase))
					.Where(l => l.MatchesFilter(_Filter))
					.ToArray();
			}

			/// <summary>The libraries whose check mark the user changed, whatever the filter shows now.</summary>
			public LibraryChange[] GetChanges()
			{
				return _AllLibraries.Where(l => l.IsChecked != l.InitiallyChecked).Select(l => new LibraryChange { Add = l.IsChecked, Library = l.Library }).ToArray();
			}

			public class LibraryChange
			{
				/// <summary>True for a library to start using, false for one to stop using.</summary>
				public bool Add;
				public ArduinoCodeModel.KnownLibrary Library;
			}

			public class LibraryWrapper : NotifyPropertyChangedImpl
			{
				public readonly ArduinoCodeModel.KnownLibrary Library;
				public readonly bool InitiallyChecked;
				bool _IsChecked;

				public LibraryWrapper(ArduinoCodeModel.KnownLibrary library, bool used)
				{
					Library = library;
					InitiallyChecked = _IsChecked = used;
				}

				public string Name => Library.RealName ?? Library.Name;

				public string Details
				{
					get
					{
						var parts = new[] { Library.Version == null ? null : "v" + Library.Version, Library.Author, Library.Sentence }.Where(p => !string.IsNullOrEmpty(p)).ToArray();
						return parts.Length == 0 ? Library.Folder : string.Join(", ", parts);
					}
				}

				public bool IsChecked
				{
					get => _IsChecked;
					set { _IsChecked = value; OnPropertyChanged(nameof(IsChecked)); }
				}

				public bool MatchesFilter(string filter)
				{
					if (string.IsNullOrEmpty(filter))
						return true;
					return Name?.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) >= 0 || Library.Sentence?.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) >= 0;
				}
			}
		}
	}
}
