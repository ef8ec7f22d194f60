/*
 * Exposes a settable resource key for each themed UI element. Each key defaults to a Windows
 * system color brush key, so controls get system colors until a caller assigns other keys. The
 * properties raise no change notification, so a new key only affects lookups made after the
 * assignment.
 */
using System.Windows;

namespace GalleRio
{
	/// <summary>
	/// Contains colors of common VS UI elements.
	/// </summary>
	public static class VsBrushKeys
	{
		/// <summary>
		/// Standard buttons use the control face brush and the control text brush.
		/// </summary>
		public static object ButtonFaceKey { get; set; } = SystemColors.ControlBrushKey;
		public static object ButtonTextKey { get; set; } = SystemColors.ControlTextBrushKey;
		/// <summary>
		/// With these defaults the flat button's face, hover and pressed backgrounds all resolve to
		/// the same control brush. No hover or press change shows unless those keys are reassigned.
		/// </summary>
		public static object FlatButtonFaceKey { get; set; } = SystemColors.ControlBrushKey;
		public static object FlatButtonTextKey { get; set; } = SystemColors.ControlTextBrushKey;
		public static object FlatButtonBorderKey { get; set; } = SystemColors.ControlDarkBrushKey;
		public static object FlatButtonMouseOverBackgroundKey { get; set; } = SystemColors.ControlBrushKey;
		public static object FlatButtonMouseDownBackgroundKey { get; set; } = SystemColors.ControlBrushKey;
		/// <summary>
		/// Disabled flat buttons switch to the light control brush for their background and the
		/// dark control brush for their text.
		/// </summary>
		public static object FlatButtonDisabledBackgroundKey { get; set; } = SystemColors.ControlLightBrushKey;
		public static object FlatButtonDisabledTextKey { get; set; } = SystemColors.ControlDarkBrushKey;
		public static object ToolWindowBorderKey { get; set; } = SystemColors.ActiveBorderBrushKey;
		/// <summary>
		/// Active data tips use the control brush for the background and the light control brush
		/// for the highlight. The control text brush serves for both text and border.
		/// </summary>
		public static object DebuggerDataTipActiveBackgroundKey { get; set; } = SystemColors.ControlBrushKey;
		public static object DebuggerDataTipActiveHighlightKey { get; set; } = SystemColors.ControlLightBrushKey;
		public static object DebuggerDataTipActiveHighlightTextKey { get; set; } = SystemColors.ControlTextBrushKey;
		public static object DebuggerDataTipActiveTextKey { get; set; } = SystemColors.ControlTextBrushKey;
		public static object DebuggerDataTipActiveBorderKey { get; set; } = SystemColors.ControlTextBrushKey;
		/// <summary>
		/// The combo box body uses the window brush, with a glyph in the control text brush.
		/// </summary>
		public static object ComboBoxBackgroundKey { get; set; } = SystemColors.WindowBrushKey;
		public static object ComboBoxGlyphKey { get; set; } = SystemColors.ControlTextBrushKey;
		/// <summary>
		/// Grid lines and heading backgrounds share the dark control brush.
		/// </summary>
		public static object GridLineKey { get; set; } = SystemColors.ControlDarkBrushKey;
		public static object GridHeadingBackgroundKey { get; set; } = SystemColors.ControlDarkBrushKey;
		public static object GridHeadingTextKey { get; set; } = SystemColors.ControlTextBrushKey;
		public static object ActiveBorderKey { get; set; } = SystemColors.ControlDarkBrushKey;
		/// <summary>
		/// Combo box borders use the active border brush. Pressing fills the box with the highlight
		/// brush, and hover gives a control brush background with a highlight border.
		/// </summary>
		public static object ComboBoxBorderKey { get; set; } = SystemColors.ActiveBorderBrushKey;
		public static object ComboBoxMouseDownBackgroundKey { get; set; } = SystemColors.HighlightBrushKey;
		public static object ComboBoxMouseDownBorderKey { get; set; } = SystemColors.ActiveBorderBrushKey;
		public static object ComboBoxMouseOverBackgroundGradientKey { get; set; } = SystemColors.ControlBrushKey;
		public static object ComboBoxMouseOverBorderKey { get; set; } = SystemColors.HighlightBrushKey;
		/// <summary>
		/// Selected command bar items use the highlight brush with control text.
		/// </summary>
		public static object CommandBarSelectedKey { get; set; } = SystemColors.HighlightBrushKey;
		public static object CommandBarTextSelectedKey { get; set; } = SystemColors.ControlTextBrushKey;
		public static object ComboBoxMouseOverGlyphKey { get; set; } = SystemColors.HighlightTextBrushKey;
		public static object ComboBoxPopupBackgroundBeginKey { get; set; } = SystemColors.ControlBrushKey;
		public static object ComboBoxPopupBorderKey { get; set; } = SystemColors.ActiveBorderBrushKey;
		public static object ToolWindowBackgroundKey { get; set; } = SystemColors.ControlBrushKey;
		/// <summary>
		/// Command bar hover and pressed backgrounds share the menu highlight brush, and their
		/// borders share the highlight brush.
		/// </summary>
		public static object CommandBarMouseDownBackgroundGradientKey { get; set; } = SystemColors.MenuHighlightBrushKey;
		public static object CommandBarMouseOverBackgroundGradientKey { get; set; } = SystemColors.MenuHighlightBrushKey;
		public static object CommandBarMouseDownBorderKey { get; set; } = SystemColors.HighlightBrushKey;
		public static object CommandBarMouseOverBorderKey { get; set; } = SystemColors.HighlightBrushKey;
		public static object CommandBarSelectedBorderKey { get; set; } = SystemColors.HighlightBrushKey;
		public static object CommandBarGradientKey { get; set; } = SystemColors.ControlBrushKey;
		public static object CommandBarTextActiveKey { get; set; } = SystemColors.ControlTextBrushKey;
		/// <summary>
		/// The general highlight pair is a highlight background with highlight text.
		/// </summary>
		public static object HighlightKey { get; set; } = SystemColors.HighlightBrushKey;
		public static object HighlightTextKey { get; set; } = SystemColors.HighlightTextBrushKey;
		/// <summary>
		/// Smart tag hover border and fill share the light control brush.
		/// </summary>
		public static object SmartTagHoverBorderKey { get; set; } = SystemColors.ControlLightBrushKey;
		public static object SmartTagHoverFillKey { get; set; } = SystemColors.ControlLightBrushKey;
		public static object SmartTagHoverTextKey { get; set; } = SystemColors.ControlTextBrushKey;
		/// <summary>
		/// Screen tips use the light control brush for both background and border, so by default
		/// the border blends into the fill.
		/// </summary>
		public static object ScreenTipBackgroundKey { get; set; } = SystemColors.ControlLightBrushKey;
		public static object ScreenTipBorderKey { get; set; } = SystemColors.ControlLightBrushKey;
		public static object ScreenTipTextKey { get; set; } = SystemColors.ControlTextBrushKey;
		public static object BrandedUIBorderKey { get; set; } = SystemColors.WindowBrushKey;
		public static object BrandedUIFillKey { get; set; } = SystemColors.ControlBrushKey;
		public static object ToolboxIconHighlightKey { get; set; } = SystemColors.ControlLightBrushKey;
		/// <summary>
		/// Hyperlinks use the highlight brush in the normal, hover and pressed states unless these
		/// keys are reassigned.
		/// </summary>
		public static object PanelHyperlinkKey { get; set; } = SystemColors.HighlightBrushKey;
		public static object PanelHyperlinkHoverKey { get; set; } = SystemColors.HighlightBrushKey;
		public static object PanelHyperlinkPressedKey { get; set; } = SystemColors.HighlightBrushKey;
		public static object ScrollBarBackgroundKey { get; set; } = SystemColors.ControlBrushKey;
		public static object StartPageTextHeadingKey { get; set; } = SystemColors.ControlBrushKey;
		/// <summary>
		/// Inactive data tips share the control brush background used by active ones.
		/// </summary>
		public static object DebuggerDataTipInactiveBackgroundKey { get; set; } = SystemColors.ControlBrushKey;
		/// <summary>
		/// List selection uses the highlight brush and the sort background uses the window brush.
		/// </summary>
		public static object ListBoxSelectionBackgroundKey { get; set; } = SystemColors.HighlightBrushKey;
		public static object SortBackgroundKey { get; set; } = SystemColors.WindowBrushKey;
	}
}
