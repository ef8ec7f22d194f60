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
	public class VisualWatchToolControl : UserControl, IToolWindowBase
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

		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4) };
		bool _Disabled;

		public ControllerImpl Controller { get; } = new ControllerImpl();

		public VisualWatchToolControl()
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

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IToolWindowBase.IsEnabled => !_Disabled && IsEnabled;

		public bool IsToolWindowVisible { get; private set; }

		void UpdateStatus(bool loadInProgress)
		{
			_Status.Text = _Disabled ? "Visual Watch is not available." : loadInProgress ? "Loading..." : "Add an expression from the debugger to plot its values.";
		}

		public void OnToolWindowActivating()
		{
			Focus();
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
			_Disabled = true;
			Dispatcher.BeginInvoke(new Action(() => UpdateStatus(false)));
		}

		public void OnShownViaMenuCommand()
		{
			IsToolWindowVisible = true;
		}

		public void OnToolWindowClosed()
		{
			IsToolWindowVisible = false;
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
			IsToolWindowVisible = isVisible;
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
			UpdateStatus(loadInProgress);
		}
	}
}
