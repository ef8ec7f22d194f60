using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The advanced GDB settings dialog: every setting of a GDB session (GdbSettings) in a property
/// grid. The grid edits a copy, so the caller's object changes only when the dialog is closed
/// with OK and the caller takes GdbSettings back. VerboseOutput turns GDB's verbose mode on in
/// the edited copy as the dialog opens.
/// </summary>
public class GdbSettingsForm : BaseForm
{
	readonly PropertyGrid _Grid;
	VisualGDBProjectHelpers.GDBSettings _Settings = new VisualGDBProjectHelpers.GDBSettings();

	public GdbSettingsForm()
	{
		Text = "Advanced GDB Settings";
		ClientSize = new Size(480, 520);
		MinimumSize = new Size(360, 320);
		_Grid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false, PropertySort = PropertySort.Alphabetical };
		Controls.Add(_Grid);
		_Grid.BringToFront();
	}

	public bool VerboseOutput { get; set; }

	public VisualGDBProjectHelpers.GDBSettings GdbSettings
	{
		get { return _Settings; }
		set
		{
			_Settings = (value ?? new VisualGDBProjectHelpers.GDBSettings()).Clone();
			_Grid.SelectedObject = _Settings;
		}
	}

	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
		if (VerboseOutput)
			_Settings.EnableVerboseMode = true;
		_Grid.SelectedObject = _Settings;
	}
}
