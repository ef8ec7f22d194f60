/*
 * Shows a filterable list of targets, each optionally with a checkbox. OnPropertyChanged forwards
 * the Targets and Filter dependency properties to a ControllerImpl, which keeps the filtered array
 * the list shows. The controller re-filters with the last filter whenever the source raises a
 * change for its Targets. SelectableTarget is the list item: it displays its alternate name when
 * one is given, filters and compares by ID, and raises change notification for its checkbox.
 */
using MeldeTia.Tools;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Interaction logic for TargetListControl.xaml
	/// </summary>
	public partial class TargetListControl : UserControl
	{
		public static readonly DependencyProperty ShowCheckboxesProperty = DependencyProperty.Register("ShowCheckboxes", typeof(bool), typeof(TargetListControl), new PropertyMetadata(false));
		/// <summary>
		/// SelectedTarget binds two-way by default, so a selection made in the list flows back to
		/// the bound source without Mode=TwoWay.
		/// </summary>
		public static readonly DependencyProperty SelectedTargetProperty = DependencyProperty.Register("SelectedTarget", typeof(SelectableTarget), typeof(TargetListControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public static readonly DependencyProperty FilterProperty = DependencyProperty.Register("Filter", typeof(string), typeof(TargetListControl));
		public static readonly DependencyProperty TargetsProperty = DependencyProperty.Register("Targets", typeof(ITargetListSource), typeof(TargetListControl));
		public TargetListControl()
		{
			// Controller is created before InitializeComponent, so it already exists when the
			// markup loads.
			Controller = new ControllerImpl();
			InitializeComponent();
		}

		public ControllerImpl Controller { get; }

		public bool ShowCheckboxes
		{
			get { return (bool)GetValue(ShowCheckboxesProperty); }
			set { SetValue(ShowCheckboxesProperty, value); }
		}

		public SelectableTarget SelectedTarget
		{
			get { return (SelectableTarget)GetValue(SelectedTargetProperty); }
			set { SetValue(SelectedTargetProperty, value); }
		}

		public string Filter
		{
			get { return (string)GetValue(FilterProperty); }
			set { SetValue(FilterProperty, value); }
		}

		public ITargetListSource Targets
		{
			get { return (ITargetListSource)GetValue(TargetsProperty); }
			set { SetValue(TargetsProperty, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == TargetsProperty)
				Controller.SetTargetList(e.NewValue as ITargetListSource);
			else if (e.Property == FilterProperty)
				Controller.ApplyFilter(e.NewValue as string);
		}

		/// <summary>
		/// The event is raised with the original sender and mouse arguments, not with this control.
		/// </summary>
		public event EventHandler ItemDoubleClick;
		private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			ItemDoubleClick?.Invoke(sender, e);
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			string _LastKnownFilter;
			SelectableTarget[] _FilteredTargets;
			ITargetListSource _AllTargets;
			/// <summary>
			/// A null filter keeps every target; with no source or no Targets array,
			/// FilteredTargets becomes null rather than empty.
			/// </summary>
			public void ApplyFilter(string filter)
			{
				_LastKnownFilter = filter;
				FilteredTargets = _AllTargets?.Targets?.Where(t => t.MatchesFilter(filter))?.ToArray();
			}

			/// <summary>
			/// The PropertyChanged subscription moves from the old source to the new one, so only
			/// the current source can trigger refiltering; the saved filter is then re-applied.
			/// </summary>
			public void SetTargetList(ITargetListSource targets)
			{
				if (_AllTargets != null)
					_AllTargets.PropertyChanged -= Targets_PropertyChanged;
				if (targets != null)
					targets.PropertyChanged += Targets_PropertyChanged;
				_AllTargets = targets;
				UpdateTargetList();
			}

			private void UpdateTargetList()
			{
				// The last filter is reused because a source change carries no filter; HasTargets
				// is raised too because it reads the source directly.
				ApplyFilter(_LastKnownFilter);
				OnPropertyChanged(nameof(HasTargets));
			}

			private void Targets_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(ITargetListSource.Targets))
					UpdateTargetList();
			}

			/// <summary>
			/// True as soon as the source has a Targets array, even an empty one or one the filter
			/// empties.
			/// </summary>
			public bool HasTargets => _AllTargets?.Targets != null;
			public SelectableTarget[] FilteredTargets
			{
				get => _FilteredTargets;
				set
				{
					_FilteredTargets = value;
					OnPropertyChanged(nameof(FilteredTargets));
				}
			}
		}
	}

	public class SelectableTarget : NotifyPropertyChangedImpl
	{
		public readonly string ID;
		public readonly string AlternateName;

		public SelectableTarget(string id, string name = null)
		{
			ID = id;
			AlternateName = name;
		}

		/// <summary>
		/// E.g. id "dev1" with name "Board" shows as "Board" with " (dev1)" as its secondary label;
		/// without a name it shows "dev1" and no secondary label.
		/// </summary>
		public string SecondaryLabel => AlternateName == null ? null : (" (" + ID + ")");

		bool _IsChecked;
		public bool IsChecked { get => _IsChecked; set { _IsChecked = value; OnPropertyChanged(nameof(IsChecked)); } }

		public override string ToString() => AlternateName ?? ID;

		/// <summary>
		/// Only the ID is tested, so a target can't be found by its alternate name.
		/// </summary>
		public bool MatchesFilter(string filter)
		{
			if (filter == null)
				return true;
			return ID.ContainsInsensitive(filter);
		}

		/// <summary>
		/// Equality goes by ID alone, so two instances with one ID count as the same target;
		/// GetHashCode agrees by hashing ID, or returning 0 when ID is null.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is SelectableTarget st)
				return st.ID == ID;
			return base.Equals(obj);
		}

		public override int GetHashCode()
		{
			return ID?.GetHashCode() ?? 0;
		}
	}
}
