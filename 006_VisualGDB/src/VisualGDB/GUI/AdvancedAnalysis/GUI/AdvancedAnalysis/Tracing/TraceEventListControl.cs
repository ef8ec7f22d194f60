/*
 * A WPF list control for trace events. It mirrors the selection of its inner list into the
 * EventsSelected event and turns a double-click on a row into the EventDoubleClicked event; the
 * list's contents come from the Events property. TraceEventInfoFormatter turns one event into the
 * text of a column, picked by the converter parameter. TraceEventsSelectedEventArgs carries the
 * chosen events as an array, which is also used for a single double-clicked event.
 */
using MeldeTia.Tools;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using VelmeNex.WPF.Basics;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing
{
	public partial class TraceEventListControl : UserControl
	{
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
		}

		public ControllerImpl Controller { get; private set; }

		public TraceEventListControl()
		{
			Controller = new ControllerImpl();
			InitializeComponent();
		}

		public ObservableCollection<ITraceEvent> Events
		{
			get { return (ObservableCollection<ITraceEvent>)GetValue(EventsProperty); }
			set { SetValue(EventsProperty, value); }
		}
		public static readonly DependencyProperty EventsProperty = DependencyProperty.Register("Events", typeof(ObservableCollection<ITraceEvent>), typeof(TraceEventListControl), new PropertyMetadata(null));

		public ITraceEvent SelectedEvent
		{
			get { return (ITraceEvent)GetValue(SelectedEventProperty); }
			set { SetValue(SelectedEventProperty, value); }
		}
		public static readonly DependencyProperty SelectedEventProperty = DependencyProperty.Register("SelectedEvent", typeof(ITraceEvent), typeof(TraceEventListControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// ListView derives from ListBox, so this cast works for the list in this control.
			var lb = sender as ListBox;
			if(lb != null)
			{
				var args = new TraceEventsSelectedEventArgs(lb.SelectedItems.OfType<ITraceEvent>().ToArray());
				// An emptied selection, for example after every item is deselected, raises nothing
				// and scrolls nothing.
				if (args.Events.IsNullOrEmpty())
					return;
				EventsSelected?.Invoke(this, args);

				// After the handlers have run, the first entry of SelectedItems is brought into
				// view.
				if (!args.Events.IsNullOrEmpty())
					lb.ScrollIntoView(args.Events[0]);
			}
		}

		public event EventHandler<TraceEventsSelectedEventArgs> EventsSelected;
		public event EventHandler<TraceEventsSelectedEventArgs> EventDoubleClicked;

		public ITracepointCollection TracepointCollection
		{
			get { return (ITracepointCollection)GetValue(TracepointCollectionProperty); }
			set { SetValue(TracepointCollectionProperty, value); }
		}
		public static readonly DependencyProperty TracepointCollectionProperty = DependencyProperty.Register("TracepointCollection", typeof(ITracepointCollection), typeof(TraceEventListControl), new PropertyMetadata(null));

		private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// OriginalSource is the innermost element hit, such as a text block in a row, and its
			// DataContext is that row's event; clicks on headers or empty space give null and are
			// ignored.
			var evt = (e.OriginalSource as FrameworkElement)?.DataContext as ITraceEvent;
			if(evt != null)
			{
				try
				{
					EventDoubleClicked?.Invoke(this, new TraceEventsSelectedEventArgs(new[] { evt }));
				}
				catch (Exception ex)
				{
					// A handler's exception goes to MessageDialogs.HandleException instead of
					// escaping this mouse handler.
					MessageDialogs.HandleException(ex);
				}
			}
		}
	}

	public class TraceEventInfoFormatter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var evt = value as ITraceEvent;
			if(evt != null && parameter is string)
			{
				// The key is lowercased, so "Index" and "index" match; unknown keys, a non-string
				// parameter or a non-event value fall back to value.ToString().
				switch (((string)parameter).ToLower())
				{
					case "index":
						return string.Format("{0}", evt.SerialNumber);
					case "timestamp":
						// Minutes are total minutes, not wrapped at the hour: 1 h 5 min 7 s gives
						// TotalMinutes 65.1, formatted as "65:07".
						return string.Format("{0:d2}:{1:d2}", (int)(evt.ProcessingTimestamp.TotalMinutes), evt.ProcessingTimestamp.Seconds);
					case "tracepointname":
						// If there is no logical tracepoint, the label is empty instead of null.
						return evt.Tracepoint.LogicalTracepoint?.Label ?? "";
					case "tracepointlocation":
						return string.Format("{0}", evt.Tracepoint.SourceLocation);
					case "datasize":
						return SizeFormatter.ToHumanFriendlySize(evt.DataSize, true) ?? "";
				}
			}
			return value?.ToString();
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The converter only goes from event to text.
			throw new NotSupportedException();
		}
	}

	public class TraceEventsSelectedEventArgs : EventArgs
	{
		public readonly ITraceEvent[] Events;

		public TraceEventsSelectedEventArgs(ITraceEvent[] events)
		{
			Events = events;
		}
	}
}
