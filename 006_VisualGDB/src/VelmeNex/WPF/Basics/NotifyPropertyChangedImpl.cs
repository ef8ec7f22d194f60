using System.ComponentModel;

namespace VelmeNex.WPF.Basics
{
	/// <summary>
	/// Base class raising PropertyChanged; derived classes pass the property name (the calling
	/// property's name when they give none).
	/// </summary>
	public class NotifyPropertyChangedImpl : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}
}
