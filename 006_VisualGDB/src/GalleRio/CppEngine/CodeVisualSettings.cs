using System.Drawing;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// Editor and tool window colors read from the host's fonts-and-colors store; a color that was
	/// not found stays Color.Empty.
	/// </summary>
	public struct CodeVisualSettings
	{
		public Color Keyword, String, Comment, NormalText, TextEditorBackground, SelectionForeground, SelectionBackground, Link;
		public Color Grid, ControlBackground, ToolWindowBackground, ToolWindowText;
		public Color ComboBoxText, ComboBoxBackground, ComboBoxBorder, ComboBoxGlyph;
		public Color ComboBoxMouseDownBackground, ComboBoxMouseDownBorder, ComboBoxMouseOverBackground, ComboBoxMouseOverBorder, ComboBoxMouseOverGlyph;
		public Color AdvancedListItemBackground, AdvancedListItemForeground, AdvancedListItemSelectionBackground;
		public Font CommandWindowFont;
	}
}
