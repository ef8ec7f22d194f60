using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Asks whether to take over a directory of the remote machine that the current user cannot
/// write: it shows why (the explanation and the package that installed the directory) and asks
/// for the user who should own it (empty: the current user). OK hands it over, Cancel leaves it.
/// </summary>
public class OwnershipDialog : FormBase
{
	readonly Label _Explanation = new Label();
	readonly Label _Package = new Label();
	readonly Label _OwnerPrompt = new Label();
	readonly TextBox _Owner = new TextBox();
	readonly Button _OK = new Button();
	readonly Button _Cancel = new Button();

	public OwnershipDialog(string explanation, string package)
	{
		Text = "Directory is not writable";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = MaximizeBox = ShowInTaskbar = false;
		ClientSize = new Size(440, 190);

		_Explanation.SetBounds(12, 12, 416, 60);
		_Explanation.Text = explanation;
		_Package.SetBounds(12, 76, 416, 18);
		_Package.Text = "Installed by: " + package;
		_OwnerPrompt.SetBounds(12, 104, 416, 18);
		_OwnerPrompt.Text = "Change the owner (recursively, through sudo) to this user (empty: the current user):";
		_Owner.SetBounds(12, 126, 416, 22);
		_OK.Text = "Change owner";
		_OK.DialogResult = DialogResult.OK;
		_OK.SetBounds(242, 156, 100, 25);
		_Cancel.Text = "Cancel";
		_Cancel.DialogResult = DialogResult.Cancel;
		_Cancel.SetBounds(348, 156, 80, 25);
		Controls.AddRange(new Control[] { _Explanation, _Package, _OwnerPrompt, _Owner, _OK, _Cancel });
		AcceptButton = _OK;
		CancelButton = _Cancel;
	}

	/// <summary>
	/// The user who should own the directory; empty for the current user.
	/// </summary>
	public string EnteredText => _Owner.Text;
}
