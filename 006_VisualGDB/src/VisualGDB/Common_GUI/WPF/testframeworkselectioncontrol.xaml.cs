/*
 * Fills a combo box with test frameworks usable for the current project type, followed by
 * "Download ..." entries for catalog packages that are not installed. Selection is tracked as an
 * index into AllItems. Picking a download entry installs that package, rebuilds the list and
 * reselects the new framework by ID. SelectedFrameworkID, SelectedIndex and the
 * SelectedFrameworkObject dependency property are kept in step, and _UpdateInProgress stops the
 * object property from feeding back into the index. The list is rebuilt only while the control is
 * visible, so an ID set earlier waits in _PendingSelectedID.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BSPEngine;
using System.Windows.Input;
using VisualGDB.TestEngine;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Interaction logic for TestFrameworkSelectionControl.xaml
	/// </summary>
	public partial class TestFrameworkSelectionControl : UserControl, INotifyPropertyChanged
	{
		public class FrameworkItem
		{
			public TestFrameworkDefinition Framework;

			public string Text { get { return Framework?.Name; } }
			public override string ToString() { return Text; }
			public Visibility DownloadImageVisibility {  get { return Visibility.Collapsed; } }
		}

		public class DownloadItem
		{
			public VisualGDB.Backend.DownloadablePackageCatalog.TFPSummary Summary;
			public string Text { get { return "Download " + Summary?.PackageDescription + "..."; } }
			public Visibility DownloadImageVisibility {  get { return Visibility.Visible; } }
		}

		/// <summary>
		/// Holds FrameworkItem and DownloadItem objects mixed together, and SelectedIndex points
		/// into this collection.
		/// </summary>
		public ObservableCollection<object> AllItems { get; } = new ObservableCollection<object>();

		public TestFrameworkSelectionControl()
		{
			InitializeComponent();
			// Lets the combo box bind to AllItems and SelectedIndex on this control.
			cbItems.DataContext = this;
		}

		private BSPEngine.ToolchainType _ProjectType;
		/// <summary>
		/// Rebuilds the list because CreateTestPlatform filters frameworks by this type.
		/// </summary>
		public BSPEngine.ToolchainType ProjectType { get { return _ProjectType; } set { _ProjectType = value; UpdateItemList(); } }

		public static readonly DependencyProperty ComboBoxPaddingProperty = DependencyProperty.Register("ComboBoxPadding", typeof(Thickness), typeof(TestFrameworkSelectionControl), new PropertyMetadata(new Thickness(0)));

		private string _PendingSelectedID;

		public string SelectedFrameworkID
		{
			get
			{
				// Null when nothing is selected or when a download entry is selected.
				return (SelectedItem as FrameworkItem)?.Framework?.ID;
			}
			set
			{
				// With no items yet, the ID is stored and applied by the next UpdateItemList.
				if (AllItems.Count == 0)
					_PendingSelectedID = value;
				else
				{
					// A null or unknown ID finds no item, so IndexOf returns -1 and the selection
					// clears.
					object newItem = value == null ? null : AllItems.FirstOrDefault(i => (i as FrameworkItem)?.Framework?.ID == value);
					SelectedIndex = AllItems.IndexOf(newItem);
				}
			}
		}

		public Thickness ComboBoxPadding { get { return (Thickness)GetValue(ComboBoxPaddingProperty); } set { SetValue(ComboBoxPaddingProperty, value); } }

		public static readonly DependencyProperty SelectedFrameworkObjectProperty = DependencyProperty.Register("SelectedFrameworkObject", typeof(TestFrameworkDefinition), typeof(TestFrameworkSelectionControl), new PropertyMetadata(null));

		bool _UpdateInProgress;

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if(e.Property == SelectedFrameworkObjectProperty)
			{
				// Skips changes that the SelectedIndex setter itself wrote, so they do not loop
				// back into the index.
				if(!_UpdateInProgress)
				{
					VisualGDB.TestEngine.TestFrameworkDefinition newFramework = e.NewValue as TestFrameworkDefinition;
					SelectedFrameworkID = newFramework?.ID;
				}
			}
			else if(e.Property == UIElement.IsVisibleProperty)
			{
				// Catches up on rebuilds that UpdateItemList skipped while the control was hidden.
				if(e.NewValue is bool && (bool)e.NewValue)
					UpdateItemList();
			}
		}

		public VisualGDB.TestEngine.TestFrameworkDefinition SelectedFrameworkObject { get { return (TestFrameworkDefinition)GetValue(SelectedFrameworkObjectProperty); } set { SetValue(SelectedFrameworkObjectProperty, value); } }

		private int _SelectedIndex = -1;
		public int SelectedIndex
		{
			get { return _SelectedIndex; }
			set
			{
				try
				{
					// The flag is set before anything else and is cleared in finally, even when
					// the download throws.
					_UpdateInProgress = true;
					_SelectedIndex = value;

					var item = SelectedItem as DownloadItem;
					if(item != null)
					{
						string id = item.Summary.PackageID;
						// Installs just this package, and a non-empty result counts as success.
						// Statics are then reinitialized so the enumeration sees the new framework
						// before the list is rebuilt and reselected by ID.
						int downloadStatus = PackageDownloader.InstallPackages(new List<PackageDownloader.DownloadEntry> { item.Summary.ToInstallationJob(null) }, false).Count;
						if(downloadStatus > 0)
						{
							HostHelpers.InitializeStatics();
							UpdateItemList();
							SelectedFrameworkID = id;
						}
						else
							throw new Exception("Package download failed");
					}

					// Null for a download entry or for no selection. The object is written before
					// the events fire, so handlers see the new value.
					var newObj = (SelectedItem as FrameworkItem)?.Framework;
					// Written through the binding's source when there is one, else set directly.
					if(!new BindingTarget(GetBindingExpression(SelectedFrameworkObjectProperty), null).TrySetValue(newObj))
						SelectedFrameworkObject = newObj;

					SelectedFrameworkChanged?.Invoke(this, EventArgs.Empty);
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedIndex"));
				}
				finally
				{
					_UpdateInProgress = false;
				}
			}
		}

		public event EventHandler SelectedFrameworkChanged;
		public event PropertyChangedEventHandler PropertyChanged;

		private object SelectedItem
		{
			get
			{
				if(_SelectedIndex < 0 || _SelectedIndex >= AllItems.Count)
					return null;
				return AllItems[_SelectedIndex];
			}
		}

		private void UpdateItemList()
		{
			if(!IsVisible)
				return;

			Logger.Logger6.TraceInformation("Updating framework list...");
			// Read before Clear, because SelectedFrameworkID depends on the current items. A
			// pending ID takes precedence over the current selection.
			string previouslySelectedID = _PendingSelectedID ?? SelectedFrameworkID;
			_PendingSelectedID = null;
			AllItems.Clear();

			// Collects every installed ID, including frameworks filtered out for this project
			// type, so they are never offered for download.
			HashSet<string> availableIds = new HashSet<string>();

			Logger.Logger6.TraceInformation("Building test framework list");
			foreach(var kv in HostHelpers.EnumerateTestFrameworks())
			{
				if(kv.Key?.ID != null)
				{
					availableIds.Add(kv.Key.ID);
					if(TestFrameworkInfo.CreateTestPlatform(kv.Key, ProjectType) != null)
						AllItems.Add(new FrameworkItem { Framework = kv.Key });
				}
			}

			Logger.Logger6.TraceInformation("Loading package catalog...");
			// If loading the catalog fails, the error is logged and the list keeps only the
			// installed frameworks.
			try
			{
				var catalog = PackageCatalogManager.GetPackageCatalog(false, PackageCatalogManager.CatalogFlags.None);
				if(catalog != null)
					foreach(VisualGDB.Backend.DownloadablePackageCatalog.TFPSummary tfp in catalog.Packages.OfType<VisualGDB.Backend.DownloadablePackageCatalog.TFPSummary>())
						if(!availableIds.Contains(tfp.PackageID))
							AllItems.Add(new DownloadItem { Summary = tfp });
			}
			catch(Exception ex)
			{
				Logger.Logger7.HandleException(ex, "Failed to build a list of downloadable test framework packages");
			}

			Logger.Logger6.TraceInformation("Setting selected framework...");
			// With no earlier choice, the first entry is selected only if it is a framework, since
			// selecting a download entry would start an install. A null ID otherwise leaves the
			// selection at -1.
			if(previouslySelectedID == null && AllItems.Count > 0 && AllItems[0] is FrameworkItem)
				SelectedIndex = 0;
			else
				SelectedFrameworkID = previouslySelectedID;
		}
	}
}
