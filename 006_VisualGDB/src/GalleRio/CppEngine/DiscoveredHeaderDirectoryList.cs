using System.Collections.ObjectModel;
using VelmeNex.WPF.Basics;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// The directories found by header discovery, listed together with suggested settings changes,
	/// and the row selected in the bar.
	/// </summary>
	public class DiscoveredHeaderDirectoryList : NotifyPropertyChangedImpl
	{
		DiscoveredHeaderDirectoryEntry _SelectedEntry;

		public ObservableCollection<DiscoveredHeaderDirectoryEntry> Directories { get; } = new ObservableCollection<DiscoveredHeaderDirectoryEntry>();

		public DiscoveredHeaderDirectoryEntry SelectedEntry
		{
			get => _SelectedEntry;
			set
			{
				_SelectedEntry = value;
				OnPropertyChanged(nameof(SelectedEntry));
			}
		}
	}
}
