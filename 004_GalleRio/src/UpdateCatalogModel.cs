/*
 * Supplies view models for a package update list: name/value pairs with URL detection, a plain
 * update item, and a filter that keeps a source package list in step with a filtered array. Adding
 * items or changing FilterText rebuilds the filtered array. Changes in loading or item count
 * appear through a derived State property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using GalleRio;

public class NameValue
{
	readonly string m_Key;
	readonly string m_Value;

	public static bool IsHttpUrl(string URI)
	{
		if (URI == null)
			return false;
		return URI.StartsWith("http://") || URI.StartsWith("https://");
	}

	public NameValue(string key, string value)
	{
		m_Key = key;
		// A null value is stored as an empty string, so Value and ToString never see null.
		m_Value = value ?? "";
	}

	public override string ToString()
	{
		return Key + "=" + Value;
	}

	public string Key { get { return m_Key; } }
	public string Value { get { return m_Value; } }

	public bool IsValueUrl {  get { return IsHttpUrl(Value); } }
}

/// <summary>
/// A plain property bag for one update entry. Each settable property stores and returns its field
/// with no notification.
/// </summary>
public class UpdateItem : IPackageItem
{
	string m_Title, m_Details, m_Version, m_Location;
	PackageItemType m_ItemType;
	string m_UpdateVersion;
	bool m_IsHiddenUpdate;
	ICommand m_Command;
	string m_UniqueID;
	PackageItemSubtype m_ItemSubType;
	bool m_Checked;
	bool m_IsOldVersion;
	bool m_SupportsMultiversioning;
	bool m_EnableMultiversioning;

	public string Title {  get { return m_Title; } set { m_Title = value; } }
	public string Details {  get { return m_Details; } set { m_Details = value; } }
	public string Version {  get { return m_Version; } set { m_Version = value; } }
	public string Location {  get { return m_Location; } set { m_Location = value; } }
	public PackageItemType ItemType { get { return m_ItemType; } set { m_ItemType = value; } }
	public string UpdateVersion { get { return m_UpdateVersion; } set { m_UpdateVersion = value; } }
	public bool IsHiddenUpdate { get { return m_IsHiddenUpdate; } set { m_IsHiddenUpdate = value; } }
	public ICommand Command {  get { return m_Command; } set { m_Command = value; } }
	public string UniqueID { get { return m_UniqueID; } set { m_UniqueID = value; } }
	public PackageItemSubtype ItemSubType { get { return m_ItemSubType; } set { m_ItemSubType = value; } }
	public bool Checked { get { return m_Checked; } set { m_Checked = value; } }
	public bool IsOldVersion { get { return m_IsOldVersion; } set { m_IsOldVersion = value; } }
	public bool SupportsMultiversioning { get { return m_SupportsMultiversioning; } set { m_SupportsMultiversioning = value; } }
	public bool EnableMultiversioning { get { return m_EnableMultiversioning; } set { m_EnableMultiversioning = value; } }
	public NameValue[] ExtendedInfo { get { return m_Links; } }

	public EnableableItem SideBySideContext { get { return null; } }
	readonly NameValue[] m_Links;
}


public class ItemFilter : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler PropertyChanged;
	private void RaisePropertyChanged(string propertyName)
	{
		if (PropertyChanged != null)
			PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
	}
 
	/// <summary>
	/// The source list of all added packages. Filtering never removes anything from it; only Clear
	/// does.
	/// </summary>
	List<IPackageItem> m_Packages = new List<IPackageItem>();
	public IEnumerable<IPackageItem> Items { get { return m_Packages; } }
	string m_Filter;
	/// <summary>
	/// Null until FilterText is first set or AddItems runs.
	/// </summary>
	IPackageItem[] m_FilteredItems;
	bool m_Loading;
	IPackageItem m_SelectedItem;
	string m_LoadingText = "Loading...";

	/// <summary>
	/// The filtered list is rebuilt on every assignment.
	/// </summary>
	public string FilterText
	{
		get { return m_Filter; }
		set
		{
			m_Filter = value;
			RaisePropertyChanged("FilterText");
			UpdateFilteredList();
		}
	}

	/// <summary>
	/// Replaces FilteredItems with a new array of matches, in the order the packages were added,
	/// and notifies bindings.
	/// </summary>
	void UpdateFilteredList()
	{
		FilteredItems = m_Packages.Where(PackageMatchesFilter).ToArray();
	}

	public IPackageItem[] FilteredItems
	{
		get { return m_FilteredItems; }
		set
		{
			m_FilteredItems = value;
			RaisePropertyChanged("FilteredItems");
		}
	}

	public PackageListState State
	{
		// Loading takes priority over content, so a list with items still reports Loading while
		// IsLoading is true.
		get
		{
			if (m_Loading)
				return PackageListState.Loading;
			if(m_Packages.Count > 0)
				return PackageListState.Normal;
			return PackageListState.Empty;
		}
	}

	public void Clear()
	{
		// FilteredItems is not rebuilt here, so it keeps its previous array until the next filter
		// change or AddItems call.
		m_Packages.Clear();
		RaisePropertyChanged("State");
	}

	public bool IsLoading
	{
		get { return m_Loading; }
		set
		{
			m_Loading = value;
			// Only State is announced, not IsLoading.
			RaisePropertyChanged("State");
		}
	}

	public string LoadingText
	{
		get { return m_LoadingText; }
		set
		{
			m_LoadingText = value;
			RaisePropertyChanged("LoadingText");
		}
	}

	public IPackageItem SelectedItem
	{
		get { return m_SelectedItem; }
		set
		{
			m_SelectedItem = value;
			RaisePropertyChanged("SelectedItem");
		}
	}

	public void AddItems(IEnumerable<IPackageItem> newPackages)
	{
		// Appends without checking for duplicates, then refilters the whole list and announces the
		// State, which may have changed.
		m_Packages.AddRange(newPackages);
		UpdateFilteredList();
		RaisePropertyChanged("State");
	}

	bool PackageMatchesFilter(IPackageItem pkg)
	{
		// An empty or null filter matches everything, and null entries are always kept.
		if(string.IsNullOrEmpty(m_Filter) || pkg == null)
			return true;

		if(pkg is ICustomFilterablePackage)
		{
			// A custom package decides for itself whether it matches. A null answer falls back to
			// the text search below.
			bool? matches = ((ICustomFilterablePackage) pkg).MatchesFilter(m_Filter);
			if(matches != null)
				return matches.Value;
		}

		// A case-insensitive substring search over Details, Title and Version, with null fields
		// read as empty. For example, the filter "arm" matches the Title "ARM Toolchain".
		if((pkg.Details ?? "").IndexOf(m_Filter, StringComparison.InvariantCultureIgnoreCase) == -1 && (pkg.Title ?? "").IndexOf(m_Filter, StringComparison.InvariantCultureIgnoreCase) == -1 && (pkg.Version ?? "").IndexOf(m_Filter, StringComparison.InvariantCultureIgnoreCase) == -1)
			return false;

		return true;
	}

	/// <summary>
	/// Counts the source list, not the filtered view.
	/// </summary>
	public bool IsEmpty { get { return m_Packages.Count == 0; } }
}
