/*
 * Supplies one fixed text, given to the constructor, both as its message and as the empty-data
 * message of the watch. It reports default time bounds and never raises its own update events.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.Interfaces;
using VisualGDB.OutputParsing;
using VisualGDB.Utils;
using System.Xml.Serialization;
using ZalmeZa;
using ZalmeZa.Commands;
using static VisualGDB.Backend.RegularExpressionCollection;
using VisualGDB.Embedded;

public class FixedMessageDataSource : IFixedMessageDataSource
{
	readonly string _Message, _EmptyMessage;

	public FixedMessageDataSource(string message)
	{
		_Message = _EmptyMessage = message;
	}

	#region IFixedMessageDataSource Members

	public string Message => _Message;

	#endregion

	#region IRealTimeWatchDataSource Members

	public string EmptyMessage => _EmptyMessage;

	#endregion

	#region ITimedDataSource Members

	/// <summary>
	/// A new default TimeBounds on each read, with Minimum and Maximum both 0, so IsValid is false.
	/// </summary>
	public TimeBounds Bounds => new TimeBounds();

	#endregion

	public event EventHandler DataUpdated;

	public event PropertyChangedEventHandler PropertyChanged;

	//force never trimming this message.
	public void DiscardCollectedData()
	{
	}
}
