/*
 * A fixed dialog frame built on FormBase, with no minimize box, maximize box or icon, opened
 * centered on its parent.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public class BaseForm2 : FormBase
{
	private IContainer components;

	public BaseForm2()
	{
		this.InitializeComponent();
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
		SuspendLayout();
		base.ClientSize = new Size(284, 262);
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.Name = "FormBase";
		base.ShowIcon = false;
		base.StartPosition = FormStartPosition.CenterParent;
		base.Text = "FormBase";
		ResumeLayout(false);
	}
}
