using System;
using System.Globalization;

/// <summary>
/// A loaded profiling report: the function-level call tree, the line-level tree when the report
/// has one, and what is known of the profiled build. Times in the trees are raw timer ticks;
/// once the total run time is known, FormatTime shows them as seconds, milliseconds,
/// microseconds or nanoseconds, choosing the unit that suits the run.
/// </summary>
public class ProfilerReportFile
{
	/// <summary>
	/// Display units, from the largest; each entry is the unit's name and its length in
	/// nanoseconds.
	/// </summary>
	static readonly (string Name, double Nanoseconds)[] TimeUnits =
	{
		("s", 1e9),
		("ms", 1e6),
		("us", 1e3),
		("ns", 1),
	};

	long? _TotalTime;
	int _UnitIndex = -1;

	public ProfilerReportFile(CallTreeProfile.Reader functionLevelTree, CallTreeProfile.Reader lineLevelTree, string build, bool hasSourceInfo, long? totalTime)
	{
		FunctionLevelTree = functionLevelTree ?? throw new ArgumentNullException(nameof(functionLevelTree));
		LineLevelTree = lineLevelTree;
		Build = build;
		HasSourceInfo = hasSourceInfo;
		_TotalTime = totalTime;
		DetectCallerSelectorUnits();
	}

	/// <summary>The call tree with one node per function.</summary>
	public CallTreeProfile.Reader FunctionLevelTree { get; }

	/// <summary>The call tree that also has a node per source line; null when the report has none.</summary>
	public CallTreeProfile.Reader LineLevelTree { get; }

	/// <summary>The profiled binary, or null when the report does not name the build it came from.</summary>
	public string Build { get; }

	/// <summary>True when the report's addresses carry file and line information.</summary>
	public bool HasSourceInfo { get; }

	/// <summary>A report made by instrumenting functions carries times, not only sample counts.</summary>
	public bool IsInstrumentationReport => FunctionLevelTree.HasInstrumentationData;

	public bool HasInstrumentedLines => FunctionLevelTree.HasInstrumentedLines || (LineLevelTree?.HasInstrumentedLines ?? false);

	/// <summary>
	/// The real duration of the profiled run in nanoseconds, null when it is not known. Ticks are
	/// turned into time in proportion to it; after setting it, call DetectCallerSelectorUnits.
	/// </summary>
	public long? TotalTime
	{
		get => _TotalTime;
		set
		{
			if (value.HasValue && value.Value <= 0)
				throw new ArgumentOutOfRangeException(nameof(value), "The total time must be positive");
			_TotalTime = value;
		}
	}

	/// <summary>
	/// Picks the display unit from the total run time: the largest unit in which the whole run
	/// takes at least 1. Without a total time, values are shown as raw ticks.
	/// </summary>
	public void DetectCallerSelectorUnits()
	{
		_UnitIndex = -1;
		if (!_TotalTime.HasValue || FunctionLevelTree.TotalApplicationTime <= 0)
			return;

		for (int i = 0; i < TimeUnits.Length; i++)
		{
			if (_TotalTime.Value >= TimeUnits[i].Nanoseconds)
			{
				_UnitIndex = i;
				return;
			}
		}
		_UnitIndex = TimeUnits.Length - 1;
	}

	/// <summary>
	/// Formats a tick count for the function grid. A total of 0 (the average columns) gives no
	/// percentage.
	/// </summary>
	public string FormatTime(long value, long total, bool showPercentage) => FormatTimeSpan(value, total, showPercentage);

	/// <summary>
	/// Formats a tick count as time in the chosen unit (or as ticks while the run's duration is
	/// unknown), followed by its share of total when asked and total is positive.
	/// </summary>
	public string FormatTimeSpan(long value, long total, bool showPercentage)
	{
		string text;
		long appTicks = FunctionLevelTree.TotalApplicationTime;
		if (_UnitIndex >= 0 && _TotalTime.HasValue && appTicks > 0)
		{
			double nanoseconds = (double)value * _TotalTime.Value / appTicks;
			var unit = TimeUnits[_UnitIndex];
			text = (nanoseconds / unit.Nanoseconds).ToString("0.###", CultureInfo.InvariantCulture) + " " + unit.Name;
		}
		else
			text = value.ToString(CultureInfo.InvariantCulture) + " ticks";

		if (showPercentage && total > 0)
			text += string.Format(CultureInfo.InvariantCulture, " ({0:0.##}%)", value * 100.0 / total);
		return text;
	}

	/// <summary>Format version of the report files Write produces.</summary>
	public const int ReportFileVersion = 1;

	/// <summary>
	/// Saves a profiling report to fileName: a header (format version, flags: bit 0 when the trees
	/// carry instrumentation times; then the offset and length of each section), followed by the
	/// sections: the build description as UTF-8 text, the address information store, the call
	/// tree and the flat (per-function) statistics tree, each in its own Save format. Each tree is
	/// locked while it is written, as the profiler updates it from its sampling thread.
	/// </summary>
	public static void Write(string fileName, string build, AddressInfoStore addressInfo, CallTreeProfile callTree, CallTreeProfile flatStatistics, bool wantInstrumentationData)
	{
		using (var fs = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite))
		{
			const int sectionCount = 4;
			var writer = new System.IO.BinaryWriter(fs);
			writer.Write(ReportFileVersion);
			writer.Write(wantInstrumentationData ? 1 : 0);
			long tableOffset = fs.Position;
			// The section table is written once the sections' positions are known.
			for (int i = 0; i < sectionCount * 2; i++)
				writer.Write(0L);
			writer.Flush();

			var sections = new (long Offset, long Length)[sectionCount];
			Action<int, Action> writeSection = (index, save) =>
			{
				long start = fs.Position;
				save();
				fs.Seek(0, System.IO.SeekOrigin.End);
				sections[index] = (start, fs.Position - start);
			};

			writeSection(0, () =>
			{
				byte[] text = System.Text.Encoding.UTF8.GetBytes(build ?? "");
				fs.Write(text, 0, text.Length);
			});
			writeSection(1, () => addressInfo?.Save(fs));
			writeSection(2, () =>
			{
				if (callTree != null)
					lock (callTree)
						callTree.Save(fs, wantInstrumentationData);
			});
			writeSection(3, () =>
			{
				if (flatStatistics != null)
					lock (flatStatistics)
						flatStatistics.Save(fs, wantInstrumentationData);
			});

			fs.Seek(tableOffset, System.IO.SeekOrigin.Begin);
			foreach (var section in sections)
			{
				writer.Write(section.Offset);
				writer.Write(section.Length);
			}
			writer.Flush();
		}
	}
}
