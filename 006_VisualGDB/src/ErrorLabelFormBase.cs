/*
 * Adds a red error line at the top of the button panel, driven by ErrorMessage. Showing a message
 * grows the form and the button panel by the label height plus 3 pixels. Clearing it shrinks them
 * by the same amount, and isErrorVisible keeps each grow paired with exactly one shrink. A tooltip
 * carries the full text when it is wider than the label.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public class ErrorLabelFormBase : BaseForm
{
	public string ErrorMessage
	{
		get
		{
			return label1.Text;
		}
		set
		{
			SetErrorMessage(value);
		}
	}

	private ToolTip toolTip;

	private IContainer components;

	private Label label1;

	protected bool isErrorVisible;

	public ErrorLabelFormBase()
	{
		InitializeComponent();
		base.GetButtonPanel().Controls.Add(label1);
		label1.Location = new Point(12, 2);
		label1.Hide();
	}

	private void SetErrorMessage(string message)
	{
		if (string.IsNullOrEmpty(message))
		{
			label1.Text = "";
			toolTip.RemoveAll();
			if (isErrorVisible)
			{
				label1.Hide();
				// MinimumSize is lowered before Height, so the old minimum does not block the
				// shrink.
				base.MinimumSize = new Size(MinimumSize.Width, base.Height - (label1.Height + 3));
				if (base.MaximumSize.Width != 0)
				{
					if (base.MaximumSize.Height != 0)
					{
						MaximumSize = new Size(MaximumSize.Width, base.Height - (label1.Height + 3));
					}
				}
				base.Height -= label1.Height + 3;
				base.GetButtonPanel().Size = new Size(base.GetButtonPanel().Width, base.GetButtonPanel().Height - (label1.Height + 3));
				isErrorVisible = false;
			}
			return;
		}
		label1.Text = message;
		toolTip.RemoveAll();
		if (!isErrorVisible)
		{
			if (base.MaximumSize.Width != 0)
			{
				if (base.MaximumSize.Height != 0)
				{
					MaximumSize = new Size(MaximumSize.Width, base.Height + (label1.Height + 3));
				}
			}
			// Raising MinimumSize above the current height is what enlarges the form; this path
			// sets no Height directly.
			base.MinimumSize = new Size(MinimumSize.Width, base.Height + (label1.Height + 3));
			base.GetButtonPanel().Size = new Size(base.GetButtonPanel().Width, base.GetButtonPanel().Height + (label1.Height + 3));
			label1.Show();
			isErrorVisible = true;
		}
		using (Graphics graphics = CreateGraphics())
		{
			if (graphics.MeasureString(message, label1.Font).Width > (float)label1.Width)
			{
				toolTip.SetToolTip(label1, message);
			}
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		components = new Container();
		label1 = new Label();
		toolTip = new ToolTip(components);
		SuspendLayout();
		label1.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
		label1.AutoEllipsis = true;
		label1.ForeColor = Color.Red;
		label1.Location = new Point(12, 2);
		label1.Name = "lblError";
		label1.Size = new Size(541, 13);
		label1.TabIndex = 103;
		label1.Visible = false;
		base.ClientSize = new Size(563, 203);
		base.Name = "LineErrorOKCancelFormBase";
		Text = "LineErrorOKCancelFormBase";
		ResumeLayout(false);
	}
}
