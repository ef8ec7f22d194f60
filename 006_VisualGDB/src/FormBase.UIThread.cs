using System.Windows.Forms;

public partial class FormBase
{
	/// <summary>
	/// Shows the form as a dialog on the UI thread (waiting for it from another thread) and
	/// returns how it was closed.
	/// </summary>
	public DialogResult EvaluateInUIThread() => HostHelpers.InvokeWithResult(() => ShowDialog());
}
