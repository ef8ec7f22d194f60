using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Asked before the kernel sources of a module's release are indexed for IntelliSense when the
/// source tree has no Makefile: without it the kernel's configuration cannot be read, so the
/// indexing only goes ahead when the user confirms with OK.
/// </summary>
internal class KernelIntelliSenseConfiguration : Form
{
	public KernelIntelliSenseConfiguration()
	{
		Text = "Kernel IntelliSense";
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterScreen;
		MinimizeBox = MaximizeBox = false;
		ShowInTaskbar = false;
		ClientSize = new Size(440, 130);

		var message = new Label
		{
			Text = "The kernel source directory has no Makefile, so the kernel configuration cannot be read. " +
				"IntelliSense will index the kernel sources without it, which may take a while.\r\n\r\nIndex the kernel sources now?",
			Location = new Point(12, 12),
			Size = new Size(416, 72),
		};
		var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(272, 94), Size = new Size(75, 24) };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(353, 94), Size = new Size(75, 24) };
		Controls.Add(message);
		Controls.Add(ok);
		Controls.Add(cancel);
		AcceptButton = ok;
		CancelButton = cancel;
	}
}
