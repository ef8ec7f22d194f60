/*
 * Feeds a log string into a terminal control in chunks so its rendering can be watched. The window
 * keeps an offset into the log; Step and Play all send chunks from that offset to ProcessInput,
 * and Restart resets both the offset and the terminal together.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Plays a terminal log back into a terminal, all at once or a step at a time, to see how the
	/// terminal shows it.
	/// </summary>
	public class LogReplayWindow : Form
	{
		readonly string _Log;
		readonly TerminalEmulatorControl2 _Terminal;
		readonly NumericUpDown _StepSize;
		readonly Label _Position;
		/// <summary>
		/// Count of log characters already sent to the terminal. It stays between 0 and the log
		/// length because Play clamps every chunk.
		/// </summary>
		int _Offset;

		public LogReplayWindow(string log, TerminalEmulatorControl2 terminal)
		{
			_Log = log ?? "";
			_Terminal = terminal ?? throw new ArgumentNullException(nameof(terminal));
			Text = "Replay a log";
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			ClientSize = new Size(380, 80);
			StartPosition = FormStartPosition.CenterParent;

			var restart = new Button { Text = "Restart", Location = new Point(12, 12), Size = new Size(75, 25) };
			var step = new Button { Text = "Step", Location = new Point(93, 12), Size = new Size(75, 25) };
			var all = new Button { Text = "Play all", Location = new Point(174, 12), Size = new Size(75, 25) };
			_StepSize = new NumericUpDown { Location = new Point(255, 14), Size = new Size(70, 22), Minimum = 1, Maximum = 1000000, Value = 1 };
			var characters = new Label { Text = "chars", Location = new Point(330, 17), AutoSize = true };
			_Position = new Label { Location = new Point(12, 50), AutoSize = true };
			restart.Click += (s, e) => Restart();
			step.Click += (s, e) => Play((int)_StepSize.Value);
			// Asks for everything left. At the end this is zero, and Play returns without doing
			// anything.
			all.Click += (s, e) => Play(_Log.Length - _Offset);
			Controls.AddRange(new Control[] { restart, step, all, _StepSize, characters, _Position });
			UpdatePosition();
		}

		void Restart()
		{
			_Offset = 0;
			// The terminal is reset together with the offset, so a replay from zero starts on a
			// fresh screen rather than on what earlier chunks left behind.
			_Terminal.FullReset();
			UpdatePosition();
		}

		void Play(int count)
		{
			// Clamps to what is left: with a 100-character log at offset 95, a step of 10 becomes
			// 5, and the next step becomes 0 and returns early.
			count = Math.Min(count, _Log.Length - _Offset);
			if (count <= 0)
				return;
			_Terminal.ProcessInput(_Log.Substring(_Offset, count));
			_Offset += count;
			UpdatePosition();
		}

		void UpdatePosition()
		{
			_Position.Text = $"{_Offset} of {_Log.Length} characters played";
		}
	}
}
