/*
 * A grid column that links each loaded row wrapping a watch to that watch's timed data. When a
 * cell loads, the column raises LocateTimedData, and handlers can supply the data in the event
 * arguments. The column then creates a client that follows the data's current source. Whenever any
 * client's active source changes, the column collects the distinct non-null active sources across
 * all loaded rows and passes them to the scale controller. When the method is called with a null
 * cell, the row is treated as unloaded, and its client is removed and disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.AdvancedAnalysis;
using MeldeTia.Tools;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
	public class TimedDataColumn : AdvancedWatchColumn
	{
		public event EventHandler<LocateTimedDataEventArgs> LocateTimedData;
		class TimedDataSourceClient : IDisposable
		{
			private IAdvancedWatchItemWithTimedData _Data;
			private TimedDataColumn _Column;
			private TimedWatchScaleController _ScaleController;
			public readonly AdvancedWatchCell Cell;
			
			private ITimedDataSource _ActiveDataSource;
			public ITimedDataSource ActiveDataSource
			{
				get
				{
					return _ActiveDataSource;
				}
				private set
				{
					// The old source is unsubscribed before the new one is subscribed, so a client
					// never listens to two sources. Every real change, including a change to null,
					// is reported to the column.
					if (value == _ActiveDataSource)
						return;
					if (_ActiveDataSource != null)
						_ActiveDataSource.DataUpdated -= _ActiveDataSource_DataUpdated;
					_ActiveDataSource = value;
					if (_ActiveDataSource != null)
						_ActiveDataSource.DataUpdated += _ActiveDataSource_DataUpdated;
					_Column.OnDataSourceChanged(_ScaleController, value);
				}
			}

			private void _ActiveDataSource_DataUpdated(object sender, EventArgs e)
			{
				_ScaleController?.OnDataUpdated(_ActiveDataSource);
			}

			public TimedDataSourceClient(IAdvancedWatchItemWithTimedData data, TimedDataColumn column, TimedWatchScaleController scaleController, AdvancedWatchCell cell)
			{
				Cell = cell;
				_Data = data;
				_Column = column;
				_ScaleController = scaleController;
				_Data.TimedDataSourceChanged += _Data_TimedDataSourceChanged;
				// This assignment already triggers OnDataSourceChanged, before the column has
				// stored this client in _LoadedRows.
				ActiveDataSource = _Data.TimedDataSource;
			}

			private void _Data_TimedDataSourceChanged(object sender, EventArgs e)
			{
				ActiveDataSource = _Data.TimedDataSource;
			}

			public void Dispose()
			{
				_Data.TimedDataSourceChanged -= _Data_TimedDataSourceChanged;
				// Setting null unsubscribes from the source and makes the column recompute its set
				// of sources.
				ActiveDataSource = null;
			}
		}
		/// <summary>
		/// A value may be null when no timed data was found for a row; the entry is still kept, so
		/// a later load of that row returns early.
		/// </summary>
		Dictionary<AdvancedWatchNode, TimedDataSourceClient> _LoadedRows = new Dictionary<AdvancedWatchNode, TimedDataSourceClient>();

		public TimedDataColumn()
		{
			CellMargin = new Thickness(-1, 0, -3, 0);
		}

		public override GridViewColumn ToGridViewColumn(AdvancedWatchListControl control)
		{
			// The overlay and the header are created only when not already set, so later calls
			// reuse them.
			if (Overlay == null)
				Overlay = new ContentPresenter() { ContentTemplate = control.Resources["TimedColumnOverlayTemplate"] as DataTemplate };
			var WPFColumn = base.ToGridViewColumn(control);
			if (WPFColumn.Header == null)
				WPFColumn.Header = new ContentPresenter() { ContentTemplate = (DataTemplate)control.Resources["ScaleColumnHeaderTemplate"], Content = this };
			return WPFColumn;
		}

		private void OnDataSourceChanged(TimedWatchScaleController scaleController, ITimedDataSource source)
		{
			ITimedDataSource[] sources;
			lock (_LoadedRows)
				sources = _LoadedRows.Select(r => r.Value?.ActiveDataSource).AppendSlow(source).Distinct().WhereNotNullArray();
			scaleController.OnActiveDataSourcesUpdated(sources);
		}

		public override void OnCellLoaded(AdvancedWatchListControl control, AdvancedWatchNode row, AdvancedWatchCell cell)
		{
			base.OnCellLoaded(control, row, cell);
			if (row is IAdvancedWatchWrapperNode wrapper && wrapper.Watch != null)
			{
				TimedDataSourceClient client = null;

				if (cell != null)
				{
					lock (_LoadedRows)
						if (_LoadedRows.ContainsKey(row))
							return;

					LocateTimedDataEventArgs args = new LocateTimedDataEventArgs(wrapper.Watch);
					// Raised outside the lock, so handlers run without holding _LoadedRows.
					LocateTimedData?.Invoke(this, args);
					if (args.Data != null)
						client = new TimedDataSourceClient(args.Data, this, control.ScaleController, cell);
					lock (_LoadedRows)
						_LoadedRows[row] = client;
				}
				else
				{
					lock (_LoadedRows)
					{
						if (_LoadedRows.TryGetValue(row, out client))
							_LoadedRows.Remove(row);
					}
					client?.Dispose();
				}
			}
		}
	}
}
