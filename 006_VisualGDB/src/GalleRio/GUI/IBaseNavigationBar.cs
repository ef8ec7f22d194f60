/*
 * Item model for navigation bars: scopes hold leaf items, and a view configuration offers
 * checkable flags for the leaves.
 */
using GalleRio.CppEngine;
using System.ComponentModel;

namespace GalleRio.GUI
{
	public interface ILeafItem : INotifyPropertyChanged
	{
		int ImageIndex { get; }
		string Text { get; }
		object Tag { get; }
	}

	public interface IScopeItem : ILeafItem
	{
		ILeafItem[] Leaves { get; }
	}

	public interface IViewFlag
	{
		string Text { get; }
		bool IsChecked { get; set; }
	}

	public interface IViewConfiguration
	{
		IViewFlag[] LeafFlags { get; }
	}
}
