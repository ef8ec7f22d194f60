/*
 * Holds a requested watch expression together with the exception recorded for it, and exposes that
 * exception's message as ErrorMessage. The object acts as its own and only selected source, with
 * one unnamed source type and a fixed zero-to-zero time range. Because it keeps no collected data,
 * discarding, disposing and setting the source index do nothing.
 */
using System;
using VisualGDB.OutputParsing;
using VisualGDB.Utils;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.Interfaces;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

public class ErrorWatchDataSource : IRealtimeDataProvider, IRealTimeWatchDataSource
{
	public string OriginalExpression { get; private set; }

	Exception Exception;
	/// <summary>
	/// Reads Exception.Message directly, so the constructor's reason must be non-null for this
	/// getter to work.
	/// </summary>
	public string ErrorMessage => Exception.Message;

	private readonly bool _IsReadOnly = true;
	public bool IsReadOnly => _IsReadOnly;

	public ErrorWatchDataSource(string requestedExpression, Exception reason)
	{
		OriginalExpression = requestedExpression;			
		Exception = reason;
	}

	bool _Paused;
	public event PropertyChangedEventHandler PropertyChanged;
	public event EventHandler DataUpdated;

	public bool Paused
	{
		get => _Paused;
		set => _Paused = value;
	}
	
	/// <summary>
	/// Minimum and Maximum are both 0, so IsValid is false, and Union with any valid range returns
	/// that other range.
	/// </summary>
	private readonly TimeBounds _Bounds = new TimeBounds(0, 0);

	public IRealTimeWatchDataSource SelectedDataSource => this;

	public int SelectedSourceIndex { get => 0; set { } }

	public void DiscardCollectedData()
	{		
	}

	public RealtimeDataSourceType[] SupportedSources => new RealtimeDataSourceType[] { new RealtimeDataSourceType { Name = "" } };

	public void Dispose()
	{
	}

	public TimeBounds Bounds => _Bounds;

	public string EmptyMessage => null;
}
