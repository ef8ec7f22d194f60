using System;
using System.Windows.Forms;

/// <summary>
/// Base of small settings controls built around one input control (a text box with buttons
/// beside it, for example): focusing the control focuses that input.
/// </summary>
public abstract class UserControlBase : UserControl
{
	/// <summary>
	/// The input the control is built around.
	/// </summary>
	protected abstract Control ContentControl { get; }

	protected override void OnGotFocus(EventArgs e)
	{
		base.OnGotFocus(e);
		ContentControl?.Focus();
	}

	protected override void OnEnter(EventArgs e)
	{
		base.OnEnter(e);
		if (ContentControl != null && !ContentControl.ContainsFocus)
			ContentControl.Focus();
	}
}
