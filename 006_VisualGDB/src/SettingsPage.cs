using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

/// <summary>
///     Implements the standard Settings Page control.
/// </summary>
[DefaultProperty("HeaderText")]
[DefaultEvent("Click")]
public class SettingsPage : DpiAwareUserControl
{
	private IContainer components;

	public SettingsPage()
	{
		// This call is required by the designer.
		InitializeComponent();
	}

	/// <summary>
	///     Returns true if the control is in design mode.
	/// </summary>
	private bool _DesignMode
	{
		get
		{
			// DesignMode is not set while the constructor runs or on nested controls, so the
			// license usage mode is checked as well.
			return ((this.DesignMode) || (LicenseManager.UsageMode == LicenseUsageMode.Designtime));
		}
	}

	/// <summary>
	///     Paints a background pattern in design mode.
	/// </summary>
	protected override void OnPaintBackground(PaintEventArgs e)
	{
		base.OnPaintBackground(e);

		if (_DesignMode)
		{
			// The pattern is painted only in the designer, over the normal background, to mark the
			// page area at design time.
			PanelPainter.DrawDashedRectangle(e.Graphics, this.ClientRectangle);
		}
	}

	/// <summary>
	///     Disposes the object.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		// The components container is only disposed on an explicit Dispose call, not from a
		// finalizer.
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.SuspendLayout();
		// 
		// SettingsPage
		// 
		this.BackColor = SystemColors.Window;
		this.Name = "SettingsPage";
		this.ResumeLayout(false);
	}
}
