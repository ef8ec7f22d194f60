using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Base of the Windows Forms dialogs. A form that does no automatic scaling of its own scales
/// itself once for the screen's DPI when it loads; the static helpers give tool strips one look.
/// </summary>
public class FormBase : Form
{
	static SizeF? _DpiScaleFactor;

	/// <summary>The screen's DPI over 96, in both directions.</summary>
	public static SizeF DpiScaleFactor
	{
		get
		{
			if (_DpiScaleFactor == null)
				using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
					_DpiScaleFactor = new SizeF(g.DpiX / 96f, g.DpiY / 96f);
			return _DpiScaleFactor.Value;
		}
	}

	public static bool DpiScalingEnabled => DpiScaleFactor != new SizeF(1f, 1f);

	/// <summary>True once the form has scaled itself for the DPI.</summary>
	public bool IsDpiScaled { get; private set; }

	protected override void OnLoad(EventArgs e)
	{
		if (DpiScalingEnabled && !IsDpiScaled && AutoScaleMode == AutoScaleMode.None)
		{
			Scale(DpiScaleFactor);
			foreach (Control control in Controls)
				ScaleChildDetails(control);
			IsDpiScaled = true;
		}
		base.OnLoad(e);
	}

	/// <summary>Scales what Control.Scale leaves as it is: list view column widths and tool strip image sizes, in the whole subtree.</summary>
	public static void ScaleChildDetails(Control control)
	{
		SizeF factor = DpiScaleFactor;
		if (control is ListView listView)
			foreach (ColumnHeader column in listView.Columns)
				column.Width = (int)(column.Width * factor.Width);
		if (control is ToolStrip toolStrip)
			toolStrip.ImageScalingSize = new Size((int)(toolStrip.ImageScalingSize.Width * factor.Width), (int)(toolStrip.ImageScalingSize.Height * factor.Height));
		foreach (Control child in control.Controls)
			ScaleChildDetails(child);
	}

	class BorderlessRenderer : ToolStripSystemRenderer
	{
		protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
		{
		}
	}

	/// <summary>Hides the grip; a flat strip also loses its border line.</summary>
	public static void TweakToolStrip(ToolStrip toolStrip, bool flat)
	{
		toolStrip.GripStyle = ToolStripGripStyle.Hidden;
		if (flat)
			toolStrip.Renderer = new BorderlessRenderer();
	}

	public static void ApplyToolStripTheme(ToolStrip toolStrip, bool flat) => TweakToolStrip(toolStrip, flat);
	public static void SetControlStyle(ToolStrip toolStrip, bool flat) => TweakToolStrip(toolStrip, flat);

	/// <summary>Shows the form as a modal dialog over the active window.</summary>
	public DialogResult ShowModal() => ShowDialog();

	/// <summary>
	/// Shows the form as a dialog on the UI thread (waiting for it from another thread) and
	/// returns how it was closed.
	/// </summary>
	public DialogResult EvaluateInUIThread() => HostHelpers.InvokeWithResult(() => ShowDialog());
}
