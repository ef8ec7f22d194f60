/*
 * Edits a copy of a 16-colour terminal palette. Each colour gets a swatch button that opens a
 * colour picker, and each change goes into EditPalette and the swatch together. A reset button
 * replaces the whole copy with the PuTTY palette. The caller reads EditPalette after the dialog
 * closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VisualTTY;

namespace SmarTTY.GUI.Backend
{
	/// <summary>Lets the user change the 16 colors of a terminal palette; EditPalette is the result.</summary>
	public class PaletteEditor : Form
	{
		/// <summary>
		/// Base colour names. The second eight palette entries reuse them with a Bright prefix.
		/// </summary>
		static readonly string[] ColorNames = { "Black", "Red", "Green", "Yellow", "Blue", "Magenta", "Cyan", "White" };

		readonly Button[] _Swatches = new Button[ConsolePalette.ColorCount];

		public ConsolePalette EditPalette { get; private set; }

		public PaletteEditor(ConsolePalette palette)
		{
			// Edits a Clone of the given palette, or of the PuTTY palette when none is given.
			EditPalette = (palette ?? ConsolePalette.PuTTY).Clone();
			Text = "Terminal colors";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(330, 300);

			for (int i = 0; i < ConsolePalette.ColorCount; i++)
			{
				// Copied on each pass so each click handler keeps its own index rather than
				// sharing the loop variable.
				int index = i;
				// Two columns of eight: index 11 lands in column 1, row 3, and is labelled Bright
				// Yellow.
				int column = i / 8, row = i % 8;
				var label = new Label { Text = (column == 0 ? "" : "Bright ") + ColorNames[row], Location = new Point(12 + column * 160, 16 + row * 30), AutoSize = true };
				var swatch = new Button { Location = new Point(100 + column * 160, 12 + row * 30), Size = new Size(50, 24), FlatStyle = FlatStyle.Flat, BackColor = EditPalette[i] };
				swatch.Click += (s, e) => PickColor(index);
				_Swatches[i] = swatch;
				Controls.Add(label);
				Controls.Add(swatch);
			}

			var reset = new Button { Text = "PuTTY colors", Location = new Point(12, 262), Size = new Size(100, 25) };
			reset.Click += (s, e) => SetAll(ConsolePalette.PuTTY);
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(162, 262), Size = new Size(75, 25) };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(243, 262), Size = new Size(75, 25) };
			Controls.AddRange(new Control[] { reset, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}

		void PickColor(int index)
		{
			using (var dialog = new ColorDialog { Color = EditPalette[index], FullOpen = true })
			{
				if (dialog.ShowDialog(this) != DialogResult.OK)
					return;
				EditPalette[index] = dialog.Color;
				_Swatches[index].BackColor = dialog.Color;
			}
		}

		void SetAll(ConsolePalette palette)
		{
			// Replaces EditPalette with a new clone rather than editing it in place, then repaints
			// every swatch from it.
			EditPalette = palette.Clone();
			for (int i = 0; i < _Swatches.Length; i++)
				_Swatches[i].BackColor = EditPalette[i];
		}
	}
}
