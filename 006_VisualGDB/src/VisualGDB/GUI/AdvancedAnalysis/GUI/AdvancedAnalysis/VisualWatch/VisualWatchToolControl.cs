using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GalleRio.GUI;
using VelmeNex.WPF.Basics;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch
{
	/// <summary>
	/// The Visual Watch tool window's control: the list of expressions watched as graphs. The
	/// debugger adds expressions through the controller; the list shows each one with the type it
	/// is plotted as.
	/// </summary>
	public class VisualWatchToolControl : StatusToolControl
	{
		/// <summary>One watched expression and the scalar type its values are read as.</summary>
		public class WatchEntry
		{
			public string Expression { get; set; }
			public ScalarVariableType Type { get; set; }

			public override string ToString()
			{
				return string.Format("{0} ({1})", Expression, Type);
			}
		}

		/// <summary>Holds the watched expressions of the window.</summary>
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public ObservableCollection<WatchEntry> Watches { get; } = new ObservableCollection<WatchEntry>();

			/// <summary>
			/// Adds an expression at the given place of the list (at the end when position is
			/// negative or past the end). An expression already watched is moved there instead of
			/// being added twice.
			/// </summary>
			public void AddVisualWatch(string expression, int position = -1, ScalarVariableType type = default(ScalarVariableType))
			{
				if (string.IsNullOrWhiteSpace(expression))
					throw new ArgumentException("The expression is empty", nameof(expression));

				for (int i = 0; i < Watches.Count; i++)
				{
					if (Watches[i].Expression == expression)
					{
						Watches.RemoveAt(i);
						break;
					}
				}

				var entry = new WatchEntry { Expression = expression, Type = type };
				if (position < 0 || position > Watches.Count)
					Watches.Add(entry);
				else
					Watches.Insert(position, entry);
				OnPropertyChanged(nameof(Watches));
			}
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();

		public VisualWatchToolControl()
			: base("Visual Watch is not available.")
		{
			var list = new ListBox();
			list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ControllerImpl.Watches)) { Source = Controller });
			var panel = new DockPanel();
			DockPanel.SetDock(_Status, Dock.Top);
			panel.Children.Add(_Status);
			panel.Children.Add(list);
			Content = panel;
			UpdateStatus(false);
		}

		protected override string StatusText => "Add an expression from the debugger to plot its values.";
	}
}
