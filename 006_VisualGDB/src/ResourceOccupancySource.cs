/*
 * Produces a synthetic occupancy timeline: for any requested window it yields one record of length
 * 100 in every 1000-unit period, shifted inside the period by slot times 100. Refresh and
 * DiscardCollectedData do nothing, the bounds span the maximum range, and the code here never
 * raises either event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using VisualGDB.Backend.AdvancedAnalysis;

internal class ResourceOccupancySource:IResourceOccupancyDataSource, IRealTimeWatchDataSource, ITimedDataSource, INotifyPropertyChanged{
	private uint slot;

	private readonly TimeBounds bounds=TimeBounds.MaxRange;
	private readonly Brush normalBrush = new SolidColorBrush(Colors.Brown){Opacity=0.75};
	private readonly Brush mergedBrush=new SolidColorBrush(Colors.Brown){Opacity=0.5};

	public ResourceOccupancySource(uint value){
		this.slot=value;
	}

	public TimeBounds Bounds=>bounds;

	public Brush NormalBrush=>normalBrush;

	public Brush MergedBrush=>mergedBrush;

	public string EmptyMessage=>null;

	public Brush TextBrush=>null;

	public void Refresh(){
	}

	public void DiscardCollectedData(){
	}

	public IEnumerable<ResourceOccupancyRecord> GetRecords(ulong startTime,ulong duration){
		// Backs up one unit without underflowing at zero, then rounds down to a multiple of 1000;
		// for startTime 2500 and duration 1000, start becomes 2000 and records begin at 2000 and
		// 3000 (plus slot*100), stopping at 4000.
		var start = Math.Max(1, startTime) - 1;
		start = start / 1000 * 1000;
		for (; start < startTime + duration; start += 1000)
		{
			yield return new ResourceOccupancyRecord()
			{
				Start = start + this.slot * 100,
				Length = 100
			};
		}
	}

	public event EventHandler DataUpdated;
	public event PropertyChangedEventHandler PropertyChanged;
}
