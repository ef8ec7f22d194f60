using System;
using System.Collections.Generic;
using System.Windows.Forms;

/// <summary>
/// Base of the language service's OK/Cancel dialogs. Pressing OK runs OnConfirm, then OnOkClick,
/// then closes the dialog with OK; a derived dialog overrides either hook and returns without
/// calling the base one to keep itself open. The dialog that is shown last and still open is
/// known to other windows, which use it as their owner.
/// </summary>
public class DialogBase : BaseForm
{
	static readonly List<DialogBase> _OpenDialogs = new List<DialogBase>();

	/// <summary>
	/// The most recently shown dialog that is still open, or null when none is.
	/// </summary>
	public static DialogBase GetActiveDialog()
	{
		lock (_OpenDialogs)
			return _OpenDialogs.Count == 0 ? null : _OpenDialogs[_OpenDialogs.Count - 1];
	}

	protected override void OnShown(EventArgs e)
	{
		lock (_OpenDialogs)
			_OpenDialogs.Add(this);
		base.OnShown(e);
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		lock (_OpenDialogs)
			_OpenDialogs.Remove(this);
		base.OnFormClosed(e);
	}

	/// <summary>Shows the dialog modally and returns how it was closed.</summary>
	public DialogResult ShowModal()
	{
		return ShowDialog(GetActiveDialog());
	}

	protected override void OnAccept(object sender, EventArgs e)
	{
		OnConfirm(sender, e);
	}

	/// <summary>
	/// Validates and applies the dialog's choices; the default goes on to OnOkClick.
	/// </summary>
	protected virtual void OnConfirm(object sender, EventArgs e)
	{
		OnOkClick(sender, e);
	}

	/// <summary>
	/// The last step of accepting the dialog; the default closes it with OK.
	/// </summary>
	protected virtual void OnOkClick(object sender, EventArgs e)
	{
		base.OnAccept(sender, e);
	}
}
