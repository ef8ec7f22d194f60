using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Measures text for a CodeEditorBase: the size of a character cell of its (fixed-pitch) font and
/// the width of a line with its tabs expanded.
/// </summary>
public class StubLayoutHelper
{
	Font _Font;
	Size _Cell;

	/// <summary>The width and height of one character of the font (measured once per font).</summary>
	public Size GetCellSize(Font font)
	{
		if (_Font != font || _Cell.IsEmpty)
		{
			Size twenty = TextRenderer.MeasureText(new string('M', 20), font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
			_Cell = new Size(Math.Max(1, (int)Math.Round(twenty.Width / 20.0)), Math.Max(1, twenty.Height));
			_Font = font;
		}
		return _Cell;
	}

	/// <summary>The display column where each character of the line starts, tabs stopping every tabSize columns; one more entry gives the end of the line.</summary>
	public int[] GetColumns(string line, int tabSize)
	{
		var columns = new int[line.Length + 1];
		int column = 0;
		for (int i = 0; i < line.Length; i++)
		{
			columns[i] = column;
			column = line[i] == '\t' ? (column / tabSize + 1) * tabSize : column + 1;
		}
		columns[line.Length] = column;
		return columns;
	}
}
