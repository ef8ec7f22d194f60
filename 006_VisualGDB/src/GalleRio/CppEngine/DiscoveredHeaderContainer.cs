using VelmeNex.WPF.Basics;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// A remote directory or package that provides some of the missing headers; the user checks
	/// the ones to fetch.
	/// </summary>
	public abstract class DiscoveredHeaderContainer : NotifyPropertyChangedImpl
	{
		bool _IsChecked = true;

		public abstract string Name { get; }
		public abstract string AlternateName { get; }
		public abstract bool ShowCancelButton { get; }
		public string[] DiscoveredFiles { get; protected set; }

		public bool IsChecked
		{
			get => _IsChecked;
			set
			{
				_IsChecked = value;
				OnPropertyChanged(nameof(IsChecked));
			}
		}
	}
}
