using System.Windows.Media;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Colors the code coverage views mark source lines with: lines that ran and lines that never
	/// ran. Both are half-transparent so the text under the mark stays readable.
	/// </summary>
	public static class ColorPalette
	{
		public static readonly Color Covered = Color.FromArgb(0x80, 0x3C, 0xB3, 0x71);
		public static readonly Color Uncovered = Color.FromArgb(0x80, 0xE0, 0x4F, 0x4F);
	}
}
