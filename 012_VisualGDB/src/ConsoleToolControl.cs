using System.Windows.Forms;

/// <summary>
/// The control of the console tool windows (program console, inline gdb output, gdbserver
/// console): a read-only text view filling the window, themed like the other code tool windows.
/// </summary>
public class ConsoleToolControl : CodeToolWindow
{
	readonly TextBox _Text = new TextBox
	{
		Multiline = true,
		ReadOnly = true,
		ScrollBars = ScrollBars.Both,
		WordWrap = false,
		Dock = DockStyle.Fill,
	};

	public ConsoleToolControl()
	{
		Controls.Add(_Text);
	}
}
