/*
 * Defines what a header discovery bar binds to: a status text, a discovery state, missing header
 * files and discovered directories. Setting a missing entry's resolved location notifies two
 * derived visibilities, so a bound view swaps its browse button for a found message.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using GalleRio.IntelliSense;

namespace GalleRio.IntelliSense
{
    public class MissingHeaderFileEntry : INotifyPropertyChanged
    {
        string _FileName;
        /// <summary>
        /// Null and empty both count as unresolved, so the browse button stays visible until a real
        /// path is set.
        /// </summary>
        public Visibility BrowseButtonVisibility => string.IsNullOrEmpty(_ResolvedLocation) ? Visibility.Visible : Visibility.Collapsed;
        public Visibility FoundMessageVisibility => string.IsNullOrEmpty(_ResolvedLocation) ? Visibility.Collapsed : Visibility.Visible;

        string _ResolvedLocation;
        public string ResolvedLocation
        {
            // With no getter, only the two derived visibilities change for a bound view, so those
            // are notified rather than this property.
            set
            {
                _ResolvedLocation = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BrowseButtonVisibility)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FoundMessageVisibility)));
            }
        }
        public string FileName { get { return _FileName; } set { _FileName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileName))); } }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public enum HeaderDiscoveryState { Inactive, DoneWithNoMissing, DoneWithMissing, Searching }

    public interface IHeaderDiscoveryBarDataProvider
    {
        string StatusText { get; }
        ObservableCollection<MissingHeaderFileEntry> MissingFileEntries { get; }
        ObservableCollection<DiscoveredDirEntry> DiscoveredDirEntries { get; }
        HeaderDiscoveryState CurrentState { get; }
        int DirectoryAddMode { get; set; }
        bool CanModifyBuildSettings { get; }
	}
}
