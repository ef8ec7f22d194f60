using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A small dialog asking for one line of text: Prompt is the prompt above the box, InputText the text (the
/// initial value before showing, the entered one after). Handlers of TextValidating check the text when OK is
/// pressed and return an error message to keep the dialog open, or null to accept it. ShowModal shows
/// the dialog.
/// </summary>
public class TextInputDialog : Form
{
	public delegate string ValidationDelegate(object sender, string text);

	public event ValidationDelegate TextValidating;

	readonly Label _Prompt = new Label();
	readonly TextBox _Text = new TextBox();
	readonly Button _OK = new Button();
	readonly Button _Cancel = new Button();

	public TextInputDialog()
	{
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = MaximizeBox = ShowInTaskbar = false;
		ClientSize = new Size(360, 110);

		_Prompt.SetBounds(12, 12, 336, 18);
		_Text.SetBounds(12, 34, 336, 22);
		_Text.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
		_OK.Text = "OK";
		_OK.SetBounds(192, 72, 75, 25);
		_OK.Click += OnOK;
		_Cancel.Text = "Cancel";
		_Cancel.DialogResult = DialogResult.Cancel;
		_Cancel.SetBounds(273, 72, 75, 25);
		Controls.AddRange(new Control[] { _Prompt, _Text, _OK, _Cancel });
		AcceptButton = _OK;
		CancelButton = _Cancel;
	}

	public string Prompt
	{
		get => _Prompt.Text;
		set => _Prompt.Text = value;
	}

	public string InputText
	{
		get => _Text.Text;
		set => _Text.Text = value;
	}

	public DialogResult ShowModal() => ShowDialog();

	void OnOK(object sender, EventArgs e)
	{
		var handlers = TextValidating;
		if (handlers != null)
		{
			foreach (ValidationDelegate handler in handlers.GetInvocationList())
			{
				string error = handler(this, _Text.Text);
				if (error != null)
				{
					MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					_Text.Focus();
					return;
				}
			}
		}
		DialogResult = DialogResult.OK;
		Close();
	}
}
