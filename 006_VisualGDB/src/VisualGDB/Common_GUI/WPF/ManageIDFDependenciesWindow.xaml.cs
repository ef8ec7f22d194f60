/*
 * A modal dialog lets the user tick which other components go into one component's public and
 * private dependency lists. Run builds a controller holding two ReferenceList objects and shows
 * the window modally. Each list is seeded from a command set's current titles and the full list of
 * candidate names. Pressing OK commits both lists, applying only the entries whose check state
 * changed to the command set's names at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Interaction logic for ManageIDFDependenciesWindow.xaml
	/// </summary>
	public partial class ManageIDFDependenciesWindow : Window
	{
		/// <summary>
		/// Also serves as the DataContext, so bindings in the window resolve against its two lists.
		/// </summary>
		public readonly ControllerImpl Controller;

		/// <summary>
		/// Private; instances are only created through Run.
		/// </summary>
		ManageIDFDependenciesWindow(ControllerImpl controller)
		{
			InitializeComponent();
			VisualGDB.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);
			DataContext = Controller = controller;
		}

		public static void Run(string thisComponentName, ArgumentModel.ICommandSet requires, ArgumentModel.ICommandSet privRequires, string[] allOtherComponents)
		{
			var w = new ManageIDFDependenciesWindow(new ControllerImpl(thisComponentName, requires, privRequires, allOtherComponents));
			HostHelpers.ShowWindowDialog(w);
		}

		void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			// Edits live only in the EditableReference objects until this point, so closing
			// without OK leaves both command sets untouched.
			Controller.CommitChanges();
		}

		private void ListBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{

		}

		public class ControllerImpl
		{
			public ControllerImpl(string thisComponentName, ArgumentModel.ICommandSet requires, ArgumentModel.ICommandSet privRequires, string[] allOtherComponents)
			{
				// Both lists get the same candidate names, so a component can be ticked in both.
				PublicDependencies = new ReferenceList("Public dependencies for " + thisComponentName + ":", requires, allOtherComponents);
				PrivateDependencies = new ReferenceList("Private dependencies for " + thisComponentName + ":", privRequires, allOtherComponents);
			}

			public ReferenceList PublicDependencies { get; }
			public ReferenceList PrivateDependencies { get; }


			public void CommitChanges()
			{
				PublicDependencies.Commit();
				PrivateDependencies.Commit();
			}

			public class ReferenceList : NotifyPropertyChangedImpl
			{
				public ReferenceList(string title, ArgumentModel.ICommandSet prop, string[] allComponentNames)
				{
					// Commands without a title are dropped before matching against candidate
					// names.
					var initiallyChecked = prop.Commands.Select(t => t.Title).WhereNotNull().ToHashSet();

					Title = title;
					_Property = prop;
					var all = allComponentNames.Select(c => new EditableReference(c, initiallyChecked.Contains(c))).ToList();

					// Ticked entries come first, then each group is ordered by lower-cased name;
					// e.g. {b off, C on, a on} sorts to a, C, b.
					all.Sort((a, b) => a.IsChecked == b.IsChecked ? string.Compare(a.Name.ToLower(), b.Name.ToLower()) : a.IsChecked ? -1 : 1);

					_AllReferences = all.ToArray();
					ApplyFilter();
				}

				private void ApplyFilter()
				{
					// An empty filter shows every entry; otherwise this is a case-insensitive
					// substring match, so "dr" keeps "Driver".
					FilteredReferences = _AllReferences?.ArrayWhere(r => string.IsNullOrEmpty(_Filter) || r.Name.IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) != -1);
				}

				public string Title { get; }

				private readonly ArgumentModel.ICommandSet _Property;
				private EditableReference[] _AllReferences;

				string _Filter;

				public string Filter
				{
					get => _Filter;
					set
					{
						_Filter = value;
						OnPropertyChanged(nameof(Filter));
						// Each change to the text immediately rebuilds FilteredReferences, whose
						// setter raises its own change notification.
						ApplyFilter();
					}
				}
				EditableReference[] _FilteredReferences;

				public EditableReference[] FilteredReferences
				{
					get => _FilteredReferences;
					set
					{
						_FilteredReferences = value;
						OnPropertyChanged(nameof(FilteredReferences));
					}
				}

				public void Commit()
				{
					// Starts from the command set's current titles, not the initial snapshot, so
					// names outside the candidate list survive. Only toggled entries add or remove
					// names. E.g. current [a, b], user unticks b and ticks c, gives [a, c].
					var newDeps = _Property.Commands.Select(t => t.Title).WhereNotNull().ToList();
					foreach (var r in _AllReferences)
						if (r.IsChanged)
						{
							if (r.IsChecked)
								newDeps.Add(r.Name);
							else
								newDeps.Remove(r.Name);
						}

					// Distinct collapses repeats, e.g. a ticked name that was already present.
					_Property.SetNames(newDeps.Distinct().ToArray());
				}
			}

			public class EditableReference : NotifyPropertyChangedImpl
			{
				public EditableReference(string name, bool isChecked)
				{
					Name = name;
					IsChecked = _InitialValue = isChecked;
				}

				public string Name { get; }

				/// <summary>
				/// Compared with the value at construction, so ticking and unticking again counts
				/// as unchanged.
				/// </summary>
				public bool IsChanged => _IsChecked != _InitialValue;
				public bool IsEditable => true;

				private bool _IsChecked, _InitialValue;

				public bool IsChecked
				{
					get => _IsChecked;
					set
					{
						_IsChecked = value;
						OnPropertyChanged(nameof(IsChecked));
					}
				}

				public override string ToString() => Name;
			}
		}
	}
}
