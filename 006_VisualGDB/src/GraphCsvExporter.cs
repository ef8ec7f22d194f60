/*
 * Merges several time-stamped series into one CSV with a Time column and one column per series.
 * Export steps a shared timeline from zero, each time jumping to the earliest next sample of any
 * series, and each cell shows that series' latest sample at or before the row time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDBExtensibility.LiveWatch;

internal class GraphCsvExporter
{
	private List<GraphSeries> _Series = new List<GraphSeries>();

	public GraphCsvExporter()
	{
	}

	/// <summary>
	/// Only series with a formatter and at least one sample are kept, so FormatAt can always index
	/// _Values.
	/// </summary>
	public bool TryAddSeries(string name, IScalarVariableGraphData data)
	{
		if (name == null)
			return false;

		ILiveWatchFormatter formatter = data != null ? data.Formatter : null;
		SimpleGraphValue[] values = data != null ? data.ExportAllData() : null;
		if (formatter == null || values == null || values.Length == 0)
			return false;

		_Series.Add(new GraphSeries(name, formatter, values));
		return true;
	}

	public int SeriesCount
	{
		get { return _Series.Count; }
	}

	public void ExportCsv(string fileName, double? minTime = null, double? maxTime = null)
	{
		using (var writer = File.CreateText(fileName))
		{
			writer.Write("Time");
			foreach (var series in _Series)
				writer.Write("," + series.Name);
			writer.WriteLine();

			int time = 0;
			string[] cells = new string[_Series.Count];
			// Example: with A at 0 and 10 and B at 5, rows are written for times 0 (B empty), 5
			// and 10.
			while (true)
			{
				bool haveData = false;
				int nextTime = int.MaxValue;

				for (int i = 0; i < _Series.Count; i++)
				{
					int seriesNextTime;
					cells[i] = _Series[i].FormatAt(time, out seriesNextTime) ?? "";
					if (cells[i].Length > 0)
						haveData = true;
					nextTime = Math.Min(nextTime, seriesNextTime);
				}

				// Rows outside the optional range are not written, but the walk still advances
				// through them.
				if (minTime.HasValue && time < minTime.Value)
					haveData = false;
				if (maxTime.HasValue && time > maxTime.Value)
					haveData = false;

				if (haveData)
					writer.WriteLine(string.Format("{0},", time) + string.Join(",", cells));

				if (nextTime == int.MaxValue)
					break;
				// Stops when the time no longer advances, so the same time is never repeated
				// forever.
				if (nextTime <= time)
					break;

				time = nextTime;
			}
		}
	}

	private class GraphSeries
	{
		public readonly string Name;
		private SimpleGraphValue[] _Values;
		private ILiveWatchFormatter _Formatter;
		public int CurrentIndex;

		public GraphSeries(string name, ILiveWatchFormatter formatter, SimpleGraphValue[] values)
		{
			Name = name;
			_Formatter = formatter;
			_Values = values.OrderBy(v => v.Msec).ToArray();
		}

		/// <summary>
		/// CurrentIndex only moves forward, so calls must come with non-decreasing times. Returns
		/// null before the first sample or for a sample with no raw bytes.
		/// </summary>
		public string FormatAt(int time, out int nextTime)
		{
			while (CurrentIndex < _Values.Length - 1 && _Values[CurrentIndex + 1].Msec <= time)
				CurrentIndex++;

			SimpleGraphValue value = _Values[CurrentIndex];
			if (time < value.Msec)
				nextTime = value.Msec;
			else if (CurrentIndex < _Values.Length - 1)
				nextTime = _Values[CurrentIndex + 1].Msec;
			else
				nextTime = int.MaxValue;

			if (time < value.Msec || value.RawValue == null)
				return null;

			return _Formatter.FormatValue(value.RawValue);
		}
	}
}
