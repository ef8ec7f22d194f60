/*
 * Dialog holding one remote-host editor that exposes the chosen host name, or an empty string when
 * the editor has no settings.
 */
using System.Windows.Forms;

public class HostSelectionForm : BaseForm
{
	private System.ComponentModel.IContainer components;
	private RemoteHostEditControl mControl;

	public string HostName
	{
		get
		{
			var value = mControl.Settings;
			if (value == null)
				return "";
			return value.HostName;
		}
	}

	public HostSelectionForm()
	{
		InitializeComponent();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		mControl = new RemoteHostEditControl();

		SuspendLayout();

		//
		// remoteHostEditControl1
		//
		mControl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		mControl.Location = new System.Drawing.Point(12, 12);
		mControl.MinimumSize = new System.Drawing.Size(150, 20);
		mControl.AutomationId = "remoteHostEditControl1";
		mControl.Size = new System.Drawing.Size(541, 23);
		mControl.TabIndex = 101;
		// 
		// HostSelectionForm
		// 
		ClientSize = new System.Drawing.Size(563, 87);
		Controls.Add(mControl);
		MinimumSize = new System.Drawing.Size(400, 125);
		Name = "HostSelectionForm";
		Text = "Select a remote host";
		Controls.SetChildIndex(mControl, 0);
		ResumeLayout(false);
	}
}
