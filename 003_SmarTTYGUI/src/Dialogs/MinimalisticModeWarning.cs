using System.Drawing;
using System.Windows.Forms;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Tells the user how to get the menu and headers back in minimalistic mode, with a box to
	/// stop showing the note.
	/// </summary>
	public class MinimalisticModeWarning : Form
	{
		readonly CheckBox _DontShowAgain;

		public MinimalisticModeWarning()
		{
			Text = "Minimalistic mode";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(420, 150);
			var label = new Label
			{
				Text = "In minimalistic mode the menu, the status bar and the tab headers are hidden.\n\nMove the mouse to the edge of the window where they are to show them again.",
				Location = new Point(12, 12),
				Size = new Size(396, 70),
			};
			_DontShowAgain = new CheckBox { Text = "Do not show this again", Location = new Point(12, 90), AutoSize = true };
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(333, 115), Size = new Size(75, 25) };
			Controls.AddRange(new Control[] { label, _DontShowAgain, ok });
			AcceptButton = CancelButton = ok;
		}

		/// <summary>Whether the user asked not to see the note again.</summary>
		public bool IsChecked => _DontShowAgain.Checked;
	}
}
