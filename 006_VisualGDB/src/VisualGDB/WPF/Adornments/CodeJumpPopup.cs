using System.Windows.Controls;

namespace VisualGDB.WPF.Adornments
{
	/// <summary>
	/// The popup that lists the code jumps of a line; the labels inside it take its foreground
	/// and background as their default colors.
	/// </summary>
	public class CodeJumpPopup : ContentControl
	{
	}
}
