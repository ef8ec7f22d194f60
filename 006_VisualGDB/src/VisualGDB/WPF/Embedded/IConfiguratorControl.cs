using System.Windows;

namespace VisualGDB.WPF.Embedded
{
	/// <summary>
	/// A debug method configurator that offers a WPF control; hosts show it instead of the
	/// Windows Forms control of older configurators.
	/// </summary>
	public interface IConfiguratorControl
	{
		FrameworkElement WPFControl { get; }
	}
}
