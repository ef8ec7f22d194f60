/*
 * Produces a fake scalar graph: a repeating sawtooth of ten samples per 1000 time units, rising
 * from 0.0 to 0.9 in steps of 0.1.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	class DummyScalarSource : IScalarRealtimeDataSource
	{
		public double MaximumValue { get; set; } = 1;

		public double MinimumValue { get; set; }

		public ulong MaxTime { get; set; } = ulong.MaxValue;

		public ulong MinTime { get; set; }

		public string EmptyMessage => null;

		public Color GraphColor => Colors.Red;

		public Brush NormalBrush => new SolidColorBrush(Colors.Red);

		public bool ShowAsBarDiagram { get; set; }

		public bool ShowAsGraph { get; set; }

		public event EventHandler DataUpdated;

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		public void DiscardCollectedData()
		{
		}

		public IEnumerable<ScalarRealtimeRecord> GetRecords(ulong start, ulong size)
		{
			// Begins at the 1000-unit boundary at or below start and runs up to one period past
			// start+size. Example: start 1500 and size 700 cover the periods at 1000, 2000 and
			// 3000, giving 30 records.
			for (ulong timestamp = start / 1000 * 1000; timestamp < start + size + 1000; timestamp += 1000)
				for (int i = 0; i < 10; i++)
					yield return new ScalarRealtimeRecord() { Timestamp = timestamp + (uint)(i * 100), Value = i / 10.0 };
		}
	}
}
