/*
 * Exposes an array of flags, each with a label and a checked state that can be read and written.
 * IBaseNavigationBar.SetScopeList receives this configuration.
 */
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;

namespace GalleRio.GUI
{
	public interface IViewConfiguration
	{
		IViewFlag[] LeafFlags { get;}
	}
	public interface IViewFlag
	{
		string Text { get;}
		bool IsChecked {get;set;}
	}
}
