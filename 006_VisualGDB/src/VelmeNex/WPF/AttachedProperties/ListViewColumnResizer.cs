using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VelmeNex.WPF.AttachedProperties
{
	/// <summary>
	/// Grid view columns given a weight share the width that a list view has left after its other
	/// columns, in proportion to their weights, each time the list view changes size. A NaN weight
	/// (the default) leaves the column at its own width.
	/// </summary>
	public static class ListViewColumnResizer
	{
		public static readonly DependencyProperty AutoSizedColumnWeightProperty = DependencyProperty.RegisterAttached(
			"AutoSizedColumnWeight", typeof(double), typeof(ListViewColumnResizer), new PropertyMetadata(double.NaN));

		static ListViewColumnResizer()
		{
			EventManager.RegisterClassHandler(typeof(ListView), FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler(OnListViewSizeChanged));
		}

		public static void SetAutoSizedColumnWeight(GridViewColumn column, double weight)
		{
			column.SetValue(AutoSizedColumnWeightProperty, weight);
		}

		static void OnListViewSizeChanged(object sender, SizeChangedEventArgs e)
		{
			var listView = (ListView)sender;
			if (!(listView.View is GridView view))
				return;

			var weighted = view.Columns.Where(c => !double.IsNaN((double)c.GetValue(AutoSizedColumnWeightProperty))).ToArray();
			double totalWeight = weighted.Sum(c => (double)c.GetValue(AutoSizedColumnWeightProperty));
			if (totalWeight <= 0)
				return;

			double fixedWidth = view.Columns.Except(weighted).Sum(c => double.IsNaN(c.ActualWidth) ? 0 : c.ActualWidth);
			// The vertical scroll bar and the borders take some width that the columns cannot use.
			double free = listView.ActualWidth - fixedWidth - SystemParameters.VerticalScrollBarWidth - 10;
			if (free <= 0)
				return;

			foreach (var column in weighted)
				column.Width = Math.Max(0, free * (double)column.GetValue(AutoSizedColumnWeightProperty) / totalWeight);
		}
	}
}
