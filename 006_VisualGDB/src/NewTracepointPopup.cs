using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

/// <summary>
/// The popup of a "new tracepoint" code annotation: it names the function and the place the
/// tracepoint would go, lists the values that a tracepoint there can record, and creates the
/// tracepoint (enabled, with the settings stored for that location, or the defaults) when the
/// user clicks "Create".
/// </summary>
public class NewTracepointPopup : UserControl
{
	readonly ITracepointCreatingSession _Session;
	readonly ITracepointInfo _Tracepoint;
	readonly Button _CreateButton;
	readonly TextBlock _Status;

	public NewTracepointPopup(ITracepointCreatingSession session, ITracepointInfo tracepoint)
	{
		_Session = session ?? throw new ArgumentNullException(nameof(session));
		_Tracepoint = tracepoint ?? throw new Exception("The function has no traceable location");

		var panel = new StackPanel { Margin = new Thickness(6), MinWidth = 200 };

		panel.Children.Add(new TextBlock { Text = "New tracepoint", FontWeight = FontWeights.Bold });
		panel.Children.Add(new TextBlock { Text = DescribeLocation(tracepoint), Margin = new Thickness(0, 2, 0, 4) });
		if (!string.IsNullOrEmpty(tracepoint.Condition))
			panel.Children.Add(new TextBlock { Text = "Condition: " + tracepoint.Condition });

		var items = tracepoint.DataItems ?? new ITraceableDataItem[0];
		if (items.Length > 0)
		{
			panel.Children.Add(new TextBlock { Text = "Values that can be recorded:", Margin = new Thickness(0, 4, 0, 2) });
			var list = new ListBox { MaxHeight = 200 };
			foreach (var item in items.Where(i => i != null))
				list.Items.Add(DescribeItem(item));
			panel.Children.Add(list);
		}
		else
			panel.Children.Add(new TextBlock { Text = "The tracepoint will record the event only." });

		_Status = new TextBlock { Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
		panel.Children.Add(_Status);

		_CreateButton = new Button { Content = "Create", Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 75 };
		_CreateButton.Click += (s, e) => CreateTracepoint();
		panel.Children.Add(_CreateButton);

		if (session.Storage?.ContainsLocation(tracepoint.Location) == true)
			ShowStatus("A tracepoint already exists here; creating it again enables it.");

		Content = panel;
	}

	static string DescribeLocation(ITracepointInfo tracepoint)
	{
		var source = tracepoint.SourceLocation;
		if (!string.IsNullOrEmpty(source.File))
			return System.IO.Path.GetFileName(source.File) + ":" + source.Line;
		return tracepoint.Location.ToString();
	}

	static string DescribeItem(ITraceableDataItem item)
	{
		string text = item.Name;
		if (!string.IsNullOrEmpty(item.TypeName))
			text += " (" + item.TypeName + ")";
		if (!string.IsNullOrEmpty(item.ReasonIfUntraceable))
			text += " - " + item.ReasonIfUntraceable;
		return text;
	}

	void ShowStatus(string text)
	{
		_Status.Text = text;
		_Status.Visibility = Visibility.Visible;
	}

	/// <summary>
	/// Adds the tracepoint to the session: the settings stored for the location are kept, and the
	/// tracepoint is enabled.
	/// </summary>
	void CreateTracepoint()
	{
		try
		{
			PersistentTracepoint tracepoint = _Session.Storage != null
				? _Session.Storage.GetTracepoint(_Tracepoint.Location)
				: new PersistentTracepoint(_Tracepoint.Location, TracepointState.Disabled, null);
			_Session.BeginUpdatingTracepoints(new[] { tracepoint.WithState(TracepointState.Enabled) });
			_CreateButton.IsEnabled = false;
			ShowStatus("Tracepoint created.");
		}
		catch (Exception ex)
		{
			MessageDialogs.HandleException(ex);
		}
	}
}
