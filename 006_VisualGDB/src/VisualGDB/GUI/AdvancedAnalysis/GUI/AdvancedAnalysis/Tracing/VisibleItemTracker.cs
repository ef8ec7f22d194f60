using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing
{
	/// <summary>
	/// Tracks which items of a list are on screen: the item templates register their elements when
	/// loaded, and every interval the tracker reports the items whose elements are visible, so only
	/// those are refreshed.
	/// </summary>
	public class VisibleItemTracker<T> where T : class
	{
		readonly FrameworkElement _Owner;
		readonly HashSet<FrameworkElement> _Elements = new HashSet<FrameworkElement>();
		readonly DispatcherTimer _Timer;

		/// <summary>
		/// Raised every interval with the items currently on screen.
		/// </summary>
		public event Action<T[]> Visibility;

		public VisibleItemTracker(FrameworkElement owner, int intervalInMilliseconds)
		{
			_Owner = owner;
			_Timer = new DispatcherTimer(DispatcherPriority.Background, owner.Dispatcher) { Interval = TimeSpan.FromMilliseconds(intervalInMilliseconds) };
			_Timer.Tick += (s, e) => ReportVisibleItems();
			owner.Loaded += (s, e) => _Timer.Start();
			owner.Unloaded += (s, e) => _Timer.Stop();
		}

		/// <summary>
		/// Handler of the Loaded event of an item's element.
		/// </summary>
		public void Register(object sender, RoutedEventArgs e)
		{
			if (sender is FrameworkElement el && _Elements.Add(el))
				el.Unloaded += OnElementUnloaded;
		}

		void OnElementUnloaded(object sender, RoutedEventArgs e)
		{
			if (sender is FrameworkElement el)
			{
				el.Unloaded -= OnElementUnloaded;
				_Elements.Remove(el);
			}
		}

		void ReportVisibleItems()
		{
			if (!_Owner.IsVisible)
				return;
			var items = _Elements.Where(el => el.IsVisible).Select(el => el.DataContext as T).Where(i => i != null).Distinct().ToArray();
			if (items.Length > 0)
				Visibility?.Invoke(items);
		}
	}
}
