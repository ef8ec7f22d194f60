using System;
using System.Collections.Generic;

/// <summary>Simple array of DataPoint values, sorted by X</summary>
public class PointSeries
{
	public void AddTagged(double x, double y, int tag)
	{ entries.Add(new DataPoint(x, y, tag)); mark = true; }
	/// <summary>Add a point to the set (will need re-sorting before the points are accessed)</summary>
	public void Add(double x, double y) { AddTagged(x, y, -1); }
	/// <summary>Sorts the set if needed and returns its list of values to enumerate</summary>
	public IList<DataPoint> Points
	{
		get
		{
			if (mark)
			{
				// Sorting and deduplication happen lazily on the first read after any change.
				entries.Sort((a, b) => a.X.CompareTo(b.X));
				for (int i = 1; i < entries.Count; i++)
					if (entries[i].X == entries[i - 1].X)
					{
						// For equal X only the first point after sorting is kept; List.Sort is not
						// stable, so which one survives is not fixed.
						entries = RemoveDuplicates(entries);
						break;
					}
				mark = false;
			}
			return entries;
		}
	}
	static List<DataPoint> RemoveDuplicates(List<DataPoint> values)
	{
		List<DataPoint> r = new List<DataPoint>() { Capacity = values.Count };
		double? prev = null;
		for (int i = 0; i < values.Count; i++)
		{
			double x = values[i].X;
			if (x != prev)
			{
				r.Add(values[i]);
				prev = values[i].X;
			}
		}
		return r;
	}
	/// <summary>
	/// Reading Points here forces the sort first, so the index refers to sorted order.
	/// </summary>
	public DataPoint GetPoint(int index) { if (Points == null) throw new InvalidOperationException(); return entries[index]; }
	/// <summary>
	/// Count is not sorted or deduplicated first, so it can exceed Points.Count until Points is
	/// read.
	/// </summary>
	public int Count { get { return entries.Count; } }


	/// <summary>Tabulate function for the given array of values</summary>
	public static PointSeries Tabulate(Evaluator func, double start, double end, double step)
	{
		PointSeries row = new PointSeries();
		// The end is exclusive and floating-point steps accumulate error; a step of zero or less
		// never ends when start is below end.
		for (double x = start; x < end; x += step)
			row.Add(x, func(x));
		return row;
	}

	public void RemoveBelow(double threshold)
	{
		entries.RemoveAll(a => a.X < threshold);
		mark = true;
	}

	private List<DataPoint> entries = new List<DataPoint>();
	bool mark = true;

	public delegate double Evaluator(double x);
}
