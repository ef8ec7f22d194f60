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
