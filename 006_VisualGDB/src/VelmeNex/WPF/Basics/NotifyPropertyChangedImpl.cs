using System.ComponentModel;

namespace VelmeNex.WPF.Basics
{
	/// <summary>
	/// Base class raising PropertyChanged; derived classes pass the property name.
	/// </summary>
	public class NotifyPropertyChangedImpl : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}
}
