using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Base of the OK/Cancel dialogs: a button panel at the bottom, OK enabled while CanClose is set.
/// OK calls OnAccept, which closes the dialog with OK; an override that finds a problem sets
/// DialogResult back to None after calling it, and the dialog stays open.
/// </summary>
public class BaseForm : FormBase
{
	readonly Panel _ButtonPanel;
	readonly Button _OKButton;

	public BaseForm()
	{
		SuspendLayout();
		_ButtonPanel = new Panel { Dock = DockStyle.Bottom, Height = 40 };
		_OKButton = new Button { Text = "OK", Size = new Size(75, 23), Anchor = AnchorStyles.Top | AnchorStyles.Right };
		var cancelButton = new Button { Text = "Cancel", Size = new Size(75, 23), Anchor = AnchorStyles.Top | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
		_OKButton.Location = new Point(_ButtonPanel.Width - 168, 8);
		cancelButton.Location = new Point(_ButtonPanel.Width - 87, 8);
		_OKButton.Click += (sender, e) => OnAccept(sender, e);
		_ButtonPanel.Controls.Add(_OKButton);
		_ButtonPanel.Controls.Add(cancelButton);
		Controls.Add(_ButtonPanel);
		AcceptButton = _OKButton;
		CancelButton = cancelButton;
		MaximizeBox = false;
		MinimizeBox = false;
		ShowIcon = false;
		StartPosition = FormStartPosition.CenterParent;
		ResumeLayout(false);
	}

	/// <summary>Whether the OK button can be pressed.</summary>
	protected bool CanClose
	{
		get { return _OKButton.Enabled; }
		set { _OKButton.Enabled = value; }
	}

	/// <summary>Caption of the OK button, for dialogs whose accepting action has its own name.</summary>
	public string SaveButtonText
	{
		get { return _OKButton.Text; }
		set { _OKButton.Text = value; }
	}

	/// <summary>The bottom panel that holds OK and Cancel; derived forms may put a status line in it.</summary>
	protected Panel GetButtonPanel() => _ButtonPanel;

	protected virtual void OnAccept(object sender, EventArgs e)
	{
		DialogResult = DialogResult.OK;
	}
}
