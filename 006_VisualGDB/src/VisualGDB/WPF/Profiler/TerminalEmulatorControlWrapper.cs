/*
 * Makes the terminal emulator control fill its parent.
 */
using LanlaLix.GUI;
using System.Windows.Forms;

namespace VisualGDB.WPF.Profiler
{
	class TerminalEmulatorControlWrapper : TerminalEmulatorControl2
	{
		public TerminalEmulatorControlWrapper()
		{
			Dock = DockStyle.Fill;
		}
	}
}
