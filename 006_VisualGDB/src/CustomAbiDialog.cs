using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Lets the user tick the ABIs an Android project is built for, out of those the installed NDK
/// supports. The choice is a space-separated list (the form APP_ABI takes); OK needs at least one.
/// </summary>
internal class CustomAbiDialog : FormBase
{
	readonly CheckedListBox _List = new CheckedListBox();
	readonly Button _OK = new Button();
	readonly Button _Cancel = new Button();

	/// <summary>The ABIs ticked when the dialog was closed with OK, separated by spaces.</summary>
	public string ABIs { get; private set; }

	public CustomAbiDialog(string selectedAbis, IEnumerable<string> availableAbis)
	{
		var selected = new HashSet<string>((selectedAbis ?? "").Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
		ABIs = string.Join(" ", selected);

		Text = "Select Target ABIs";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		ClientSize = new System.Drawing.Size(280, 260);

		_List.CheckOnClick = true;
		_List.SetBounds(12, 12, 256, 200);
		_List.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		// ABIs selected before but unknown to this NDK stay in the list, so they are not dropped
		// silently.
		foreach (var abi in (availableAbis ?? Enumerable.Empty<string>()).Concat(selected).Distinct(StringComparer.OrdinalIgnoreCase))
			_List.Items.Add(abi, selected.Contains(abi));
		_List.ItemCheck += (s, e) => BeginInvoke(new Action(UpdateButtons));

		_OK.Text = "OK";
		_OK.SetBounds(112, 222, 75, 26);
		_OK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		_OK.Click += (s, e) =>
		{
			ABIs = string.Join(" ", _List.CheckedItems.Cast<string>());
			DialogResult = DialogResult.OK;
		};

		_Cancel.Text = "Cancel";
		_Cancel.SetBounds(193, 222, 75, 26);
		_Cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		_Cancel.DialogResult = DialogResult.Cancel;

		Controls.Add(_List);
		Controls.Add(_OK);
		Controls.Add(_Cancel);
		AcceptButton = _OK;
		CancelButton = _Cancel;
		UpdateButtons();
	}

	void UpdateButtons()
	{
		_OK.Enabled = _List.CheckedItems.Count > 0;
	}
}
