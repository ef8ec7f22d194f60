/*
 * Replaces WinForms automatic scaling with a single manual Scale by FormBase.DpiScaleFactor,
 * attempted when the handle is created and whenever a parent is set. It scales only if
 * FormBase.DpiScalingEnabled holds and one of three cases applies: the nearest FormBase ancestor
 * reports IsDpiScaled, alwaysScale was passed, or some ancestor's type is named WinFormsAdapter.
 * The scaled flag stops a second pass. ScaleChildren sets that flag on this control and on nested
 * instances without resizing them.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

public class DpiAwareUserControl : UserControl
{
	protected bool IsScaled => scaled;

	public AutoScaleMode ScaleMode => AutoScaleMode;

	private readonly bool alwaysScale;

	private bool scaled;

	private IContainer components;

	public DpiAwareUserControl()
		: this(alwaysScale: false)
	{
	}

	public DpiAwareUserControl(bool alwaysScale)
	{
		InitializeComponent();
		this.alwaysScale = alwaysScale;
		if (AutoScaleMode != AutoScaleMode.None)
		{
			AutoScaleMode = AutoScaleMode.None;
		}
	}

	internal virtual void ScaleChildren()
	{
		scaled = true;
		foreach (object control in base.Controls)
		{
			if (control is DpiAwareUserControl)
			{
				(control as DpiAwareUserControl).ScaleChildren();
			}
		}
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		ScaleIfNeeded();
	}

	private void ScaleIfNeeded()
	{
		if (!FormBase.DpiScalingEnabled || scaled)
		{
			return;
		}
		FormBase form = null;
		bool hostedInWpf = false;
		Control parent = this.Parent;
		while (parent != null)
		{
			if (parent?.GetType()?.Name == "WinFormsAdapter")
			{
				hostedInWpf = true;
			}
			if (parent is FormBase)
			{
				form = parent as FormBase;
				break;
			}
			parent = parent.Parent;
		}
		if ((form != null && form.IsDpiScaled) || alwaysScale || hostedInWpf)
		{
			ApplyScaling();
		}
	}

	protected override void OnParentChanged(EventArgs e)
	{
		base.OnParentChanged(e);
		if (this.Parent != null)
		{
			ScaleIfNeeded();
		}
	}

	private void ApplyScaling()
	{
		// Docking is turned off for the Scale call and restored afterwards, so the parent's dock
		// layout does not override the scaled size.
		DockStyle dock = Dock;
		if (dock != DockStyle.None)
		{
			Dock = DockStyle.None;
		}
		Scale(FormBase.DpiScaleFactor);
		if (dock != DockStyle.None)
		{
			Dock = dock;
		}
		foreach (object control in base.Controls)
		{
			FormBase.ScaleChildDetails((Control)control);
		}
		scaled = true;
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
		base.Name = "DpiAwareControl";
		ResumeLayout(false);
	}
}
