/*
 * Builds its controls in code and loads the process array in the constructor and again on Refresh.
 * The array is kept in _Processes, so typing in the filter box only rebuilds the visible rows.
 * Each row carries its ProcessInfo in Tag, which Accept copies into SelectedProcess before closing
 * with OK. The Attach button is enabled only while exactly one row is selected, and both the
 * button and a double-click go through Accept.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Lets the user choose the process to attach to from the processes of a machine. ShowModal shows the
/// dialog; SelectedProcess is the chosen process after OK.
/// </summary>
internal class ProcessPickerForm : Form
{
	readonly ProcessSource _Source;
	readonly TextBox _Filter = new TextBox();
	readonly ListView _List = new ListView();
	readonly Button _Refresh = new Button();
	readonly Button _OK = new Button();
	readonly Button _Cancel = new Button();
	/// <summary>
	/// The last loaded processes, sorted by PID. It is empty rather than null, so ShowProcesses can
	/// always iterate it.
	/// </summary>
	ProcessInfo[] _Processes = new ProcessInfo[0];

	public ProcessInfo SelectedProcess { get; private set; }

	public ProcessPickerForm(ProcessSource source)
	{
		_Source = source;
		Text = "Attach to process on " + source.MachineName;
		StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = ShowInTaskbar = false;
		ClientSize = new Size(560, 400);

		_Filter.SetBounds(12, 12, 455, 22);
		_Filter.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
		_Filter.TextChanged += (s, e) => ShowProcesses();
		_Refresh.Text = "Refresh";
		_Refresh.SetBounds(473, 11, 75, 24);
		_Refresh.Anchor = AnchorStyles.Right | AnchorStyles.Top;
		_Refresh.Click += (s, e) => ReloadProcesses();

		_List.SetBounds(12, 42, 536, 315);
		_List.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
		_List.View = View.Details;
		_List.FullRowSelect = true;
		_List.MultiSelect = false;
		_List.HideSelection = false;
		_List.Columns.Add("PID", 70);
		_List.Columns.Add("Program", 440);
		// Keeps Attach in step with the selection; with MultiSelect off, the count is only ever 0
		// or 1.
		_List.SelectedIndexChanged += (s, e) => _OK.Enabled = _List.SelectedItems.Count == 1;
		_List.DoubleClick += (s, e) => Accept();

		_OK.Text = "Attach";
		_OK.Enabled = false;
		_OK.SetBounds(392, 365, 75, 25);
		_OK.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
		_OK.Click += (s, e) => Accept();
		_Cancel.Text = "Cancel";
		// Cancel closes through its DialogResult, but Attach has none because Accept must record
		// the choice before closing.
		_Cancel.DialogResult = DialogResult.Cancel;
		_Cancel.SetBounds(473, 365, 75, 25);
		_Cancel.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;

		Controls.AddRange(new Control[] { _Filter, _Refresh, _List, _OK, _Cancel });
		AcceptButton = _OK;
		CancelButton = _Cancel;
		// Loading here means the list is already filled when the dialog first appears, and any
		// load failure is reported before it shows.
		ReloadProcesses();
	}

	public DialogResult ShowModal() => ShowDialog();

	void ReloadProcesses()
	{
		try
		{
			// Whatever _Source.a_2() yields is sorted by ProcessId. Any exception leaves an empty
			// list and a warning instead of breaking the dialog.
			_Processes = _Source.a_2().OrderBy(p => p.ProcessId).ToArray();
		}
		catch (Exception ex)
		{
			_Processes = new ProcessInfo[0];
			MessageBox.Show(this, "Cannot list the processes: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
		ShowProcesses();
	}

	void ShowProcesses()
	{
		string filter = _Filter.Text.Trim();
		_List.BeginUpdate();
		_List.Items.Clear();
		// The filter matches the program path or the PID, ignoring case.
		foreach (var process in _Processes)
		{
			// A process is shown when the filter is empty, when the filter occurs anywhere in its
			// path, or when it equals the PID exactly. For example, "12" matches PID 12 but not
			// PID 123 unless "12" appears in that path.
			if (filter.Length > 0 && (process.Path ?? "").IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) == -1 && process.ProcessId.ToString() != filter)
				continue;
			var item = new ListViewItem(new[] { process.ProcessId.ToString(), process.Path ?? "" }) { Tag = process };
			_List.Items.Add(item);
		}
		_List.EndUpdate();
		// Clearing the rows drops any selection, so Attach becomes disabled again after each
		// filter change or refresh.
		_OK.Enabled = _List.SelectedItems.Count == 1;
	}

	void Accept()
	{
		// Returns without setting SelectedProcess or closing unless exactly one row is selected.
		if (_List.SelectedItems.Count != 1)
			return;
		SelectedProcess = (ProcessInfo)_List.SelectedItems[0].Tag;
		DialogResult = DialogResult.OK;
		Close();
	}
}
