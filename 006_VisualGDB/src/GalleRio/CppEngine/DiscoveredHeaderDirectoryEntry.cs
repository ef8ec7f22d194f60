using VelmeNex.WPF.Basics;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// A row of the found-directories list: a directory to add, or a suggested settings change.
	/// DiscoveredFiles names the missing headers that the row resolves.
	/// </summary>
	public abstract class DiscoveredHeaderDirectoryEntry : NotifyPropertyChangedImpl
	{
		string[] _DiscoveredFiles;
		bool _IsChecked = true;

		/// <summary>Whether the row is taken when the suggestions are committed (rows start checked).</summary>
		public bool IsChecked
		{
			get => _IsChecked;
			set
			{
				_IsChecked = value;
				OnPropertyChanged(nameof(IsChecked));
			}
		}

		public string[] DiscoveredFiles
		{
			get => _DiscoveredFiles;
			set
			{
				_DiscoveredFiles = value;
				OnPropertyChanged(nameof(DiscoveredFiles));
			}
		}
	}
}
