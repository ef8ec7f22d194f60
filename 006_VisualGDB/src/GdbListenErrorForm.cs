using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Shown when gdbserver cannot listen on its port because the port is in use: the user either
/// picks another port (ChosenPort) or asks for the running gdbserver instances to be ended
/// (ChosenPort is null then).
/// </summary>
internal class GdbListenErrorForm : Form
{
	readonly Label _Message = new Label();
	readonly RadioButton _ChangePort = new RadioButton();
	readonly NumericUpDown _Port = new NumericUpDown();
	readonly RadioButton _KillInstances = new RadioButton();
	readonly Button _OK = new Button();
	readonly Button _Cancel = new Button();

	public GdbListenErrorForm(int? currentPort)
	{
		Text = "gdbserver cannot listen";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = MaximizeBox = ShowInTaskbar = false;
		ClientSize = new Size(420, 160);

		_Message.SetBounds(12, 12, 396, 36);
		_Message.Text = currentPort.HasValue
			? string.Format("gdbserver could not listen on port {0}: another program (most likely another gdbserver) uses it.", currentPort.Value)
			: "gdbserver could not listen on its port: another program (most likely another gdbserver) uses it.";

		_ChangePort.Text = "Use another port:";
		_ChangePort.SetBounds(12, 56, 150, 22);
		_Port.Minimum = 1;
		_Port.Maximum = 65535;
		_Port.Value = currentPort.HasValue && currentPort.Value < 65535 ? currentPort.Value + 1 : 2000;
		_Port.SetBounds(170, 56, 90, 22);
		_KillInstances.Text = "Terminate the running gdbserver instances";
		_KillInstances.SetBounds(12, 86, 396, 22);
		// Only a launch setting with a port of its own can take another port.
		_ChangePort.Enabled = _Port.Enabled = currentPort.HasValue;
		_ChangePort.Checked = currentPort.HasValue;
		_KillInstances.Checked = !currentPort.HasValue;
		_ChangePort.CheckedChanged += (s, e) => _Port.Enabled = _ChangePort.Checked;

		_OK.Text = "OK";
		_OK.DialogResult = DialogResult.OK;
		_OK.SetBounds(252, 125, 75, 25);
		_Cancel.Text = "Cancel";
		_Cancel.DialogResult = DialogResult.Cancel;
		_Cancel.SetBounds(333, 125, 75, 25);
		Controls.AddRange(new Control[] { _Message, _ChangePort, _Port, _KillInstances, _OK, _Cancel });
		AcceptButton = _OK;
		CancelButton = _Cancel;
	}

	/// <summary>
	/// The new port; null when the running instances are to be terminated.
	/// </summary>
	public int? ChosenPort => _ChangePort.Checked ? (int?)(int)_Port.Value : null;
}
