using System.Windows.Forms;

/// <summary>
/// Reports that files a toolchain test needs belong to another user (the permission report and
/// the package that owns them) and asks whether to give them to a user: the entered name, or the
/// current user when the box is left empty.
/// </summary>
public class OwnershipDialog : FormBase
{
	readonly TextBox _Owner = new TextBox();

	/// <summary>The user to give the files to; empty for the user the test runs as.</summary>
	public string EnteredText => _Owner.Text;

	public OwnershipDialog(string report, string packageName)
	{
		Text = "File Ownership Problem";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		ClientSize = new System.Drawing.Size(520, 300);

		var intro = new Label { Text = "Some files used by the toolchain (package " + packageName + ") cannot be accessed by the current user:", AutoSize = false };
		intro.SetBounds(12, 9, 496, 32);
		var details = new TextBox { Text = report ?? "", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
		details.SetBounds(12, 44, 496, 170);
		var ownerLabel = new Label { Text = "Change the owner of the files to (leave empty for the current user):", AutoSize = true };
		ownerLabel.SetBounds(12, 222, 496, 16);
		_Owner.SetBounds(12, 240, 496, 20);

		var fix = new Button { Text = "Change Owner", DialogResult = DialogResult.OK };
		fix.SetBounds(322, 268, 105, 26);
		var skip = new Button { Text = "Skip", DialogResult = DialogResult.Cancel };
		skip.SetBounds(433, 268, 75, 26);

		Controls.Add(intro);
		Controls.Add(details);
		Controls.Add(ownerLabel);
		Controls.Add(_Owner);
		Controls.Add(fix);
		Controls.Add(skip);
		AcceptButton = fix;
		CancelButton = skip;
	}
}
