/*
 * Generates a fake occupancy timeline with one 100-unit record every 1000 units, shifted by 100
 * units per group number so that sources of different groups sit side by side. The other members
 * return fixed values, and the cleanup methods do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	internal class DummyFunctionTimeSource : IResourceOccupancyDataSource
	{
		public ulong MaxTime { get; set; } = ulong.MaxValue;
		public global::System.Windows.Media.Brush NormalBrush { get; } = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Colors.Brown) { Opacity = 0.75 };
		public global::System.Windows.Media.Brush MergedBrush { get; } = new global::System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Colors.Brown) { Opacity = 0.5 };

		private uint _Group;

		public event EventHandler DataUpdated;
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		public DummyFunctionTimeSource(uint group)
		{
			this._Group = group;
		}

		public ulong MinTime => 0;

		public string EmptyMessage => null;

		public global::System.Windows.Media.Brush TextBrush => null;

		public void Dispose()
		{
		}

		public IEnumerable<ResourceOccupancyRecord> GetRecords(ulong start, ulong size)
		{
			// Starts at the 1000-unit boundary at or below start-1, where Max avoids underflow at
			// start 0, and emits records while below start+size. Example: start 2500, size 1000
			// and group 2 give records at 2200 and 3200.
			for (ulong timestamp = (Math.Max(1UL, start) - 1) / 1000 * 1000; timestamp < start + size; timestamp += 1000)
				yield return
					new ResourceOccupancyRecord()
					{
						Start = timestamp + _Group * 100,
						Length = 100
					};
		}

		public void DiscardCollectedData()
		{
		}
	}
}
