/*
 * Wraps a caption with an enabled flag that bindings can watch. Only Enabled raises
 * PropertyChanged, and it does so on every assignment, even when the value is unchanged.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

public class EnableableItem : INotifyPropertyChanged
{
	bool _enabled;
	string _caption;
	public event PropertyChangedEventHandler PropertyChanged;

	public string Caption
	{
		get { return _caption; }
		set { _caption = value; }
	}

	public bool Enabled
	{
		get { return _enabled; }
		set
		{
			_enabled = value;
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs("Enabled"));
		}
	}
}
