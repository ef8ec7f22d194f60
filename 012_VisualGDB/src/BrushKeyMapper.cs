/*
 * Copies Visual Studio's shell brush resource keys into the static members of VsBrushKeys, so that
 * code looking brushes up through VsBrushKeys resolves them against the shell's own resources.
 * Most members take the VsBrushes key of the same name, but the flat-button, list-box selection
 * and disabled members borrow keys from command bars and combo boxes. The single method only
 * assigns and reads nothing back. VsBrushKeys holds these keys only after it has run, so it must
 * be called before any consumer reads them.
 */
using GalleRio;

static class BrushKeyMapper
{
    /// <summary>
    /// Stores resource key objects, not brushes, so no colour is resolved here; that happens
    /// wherever the keys are later looked up. Calling it again stores the same keys again.
    /// </summary>
    public static void MapBrushKeys()
    { 
        // Plain buttons map one-to-one onto the shell's button face and button text keys.
        VsBrushKeys.ButtonFaceKey=Microsoft.VisualStudio.Shell.VsBrushes.ButtonFaceKey;
        VsBrushKeys.ButtonTextKey=Microsoft.VisualStudio.Shell.VsBrushes.ButtonTextKey;
        // Flat buttons have no same-named shell key, so their face and text come from the command
        // bar gradient and active-text keys. The same two keys are assigned again under their own
        // names further down, so flat buttons and command bars share these colours.
        VsBrushKeys.FlatButtonFaceKey=Microsoft.VisualStudio.Shell.VsBrushes.CommandBarGradientKey;
        VsBrushKeys.FlatButtonTextKey=Microsoft.VisualStudio.Shell.VsBrushes.CommandBarTextActiveKey;
        // The flat-button border reuses the command bar check-box key.
        VsBrushKeys.FlatButtonBorderKey=Microsoft.VisualStudio.Shell.VsBrushes.CommandBarCheckBoxKey;
        VsBrushKeys.FlatButtonMouseOverBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarHoverKey;
        // Pressed flat buttons and list-box selections share one source, the combo box hover
        // border key, which is also assigned to ComboBoxMouseOverBorderKey below; editing only one
        // of these three lines makes them diverge.
        VsBrushKeys.FlatButtonMouseDownBackgroundKey=Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxMouseOverBorderKey;
        VsBrushKeys.ListBoxSelectionBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxMouseOverBorderKey;
        // Disabled flat buttons take the combo box disabled background and the inactive command
        // bar text key.
        VsBrushKeys.FlatButtonDisabledBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxDisabledBackgroundKey;
        VsBrushKeys.FlatButtonDisabledTextKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarTextInactiveKey;
        VsBrushKeys.ToolWindowBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.ToolWindowBorderKey;
        // Active debugger data tip keys for background, highlight, highlight text, text and
        // border, each taken from the same-named shell key.
        VsBrushKeys.DebuggerDataTipActiveBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.DebuggerDataTipActiveBackgroundKey;
        VsBrushKeys.DebuggerDataTipActiveHighlightKey = Microsoft.VisualStudio.Shell.VsBrushes.DebuggerDataTipActiveHighlightKey;
        VsBrushKeys.DebuggerDataTipActiveHighlightTextKey = Microsoft.VisualStudio.Shell.VsBrushes.DebuggerDataTipActiveHighlightTextKey;
        VsBrushKeys.DebuggerDataTipActiveTextKey = Microsoft.VisualStudio.Shell.VsBrushes.DebuggerDataTipActiveTextKey;
        VsBrushKeys.DebuggerDataTipActiveBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.DebuggerDataTipActiveBorderKey;
        // Combo box keys cover the resting, pressed, hover and popup states, each from the
        // same-named shell key.
        VsBrushKeys.ComboBoxBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxBackgroundKey;
        VsBrushKeys.ComboBoxGlyphKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxGlyphKey;
        VsBrushKeys.GridLineKey = Microsoft.VisualStudio.Shell.VsBrushes.GridLineKey;
        VsBrushKeys.GridHeadingTextKey = Microsoft.VisualStudio.Shell.VsBrushes.GridHeadingTextKey;
        VsBrushKeys.GridHeadingBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.GridHeadingBackgroundKey;
        VsBrushKeys.ActiveBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.ActiveBorderKey;
        VsBrushKeys.ComboBoxBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxBorderKey;
        VsBrushKeys.ComboBoxMouseDownBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxMouseDownBackgroundKey;
        VsBrushKeys.ComboBoxMouseDownBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxMouseDownBorderKey;
        VsBrushKeys.ComboBoxMouseOverBackgroundGradientKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxMouseOverBackgroundGradientKey;
        VsBrushKeys.ComboBoxMouseOverBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxMouseOverBorderKey;
        // Command bar selection and text keys, followed by the pressed and hover gradient and
        // border keys.
        VsBrushKeys.CommandBarSelectedKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarSelectedKey;
        VsBrushKeys.CommandBarTextSelectedKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarTextSelectedKey;
        VsBrushKeys.ComboBoxMouseOverGlyphKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxMouseOverGlyphKey;
        VsBrushKeys.ComboBoxPopupBackgroundBeginKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxPopupBackgroundBeginKey;
        VsBrushKeys.ComboBoxPopupBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.ComboBoxPopupBorderKey;
        VsBrushKeys.ToolWindowBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.ToolWindowBackgroundKey;
        VsBrushKeys.CommandBarMouseDownBackgroundGradientKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarMouseDownBackgroundGradientKey;
        VsBrushKeys.CommandBarMouseOverBackgroundGradientKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarMouseOverBackgroundGradientKey;
        VsBrushKeys.CommandBarMouseDownBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarMouseDownBorderKey;
        VsBrushKeys.CommandBarMouseOverBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarMouseDownBorderKey;
        VsBrushKeys.CommandBarSelectedBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarSelectedBorderKey;
        VsBrushKeys.CommandBarGradientKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarGradientKey;
        VsBrushKeys.CommandBarTextActiveKey = Microsoft.VisualStudio.Shell.VsBrushes.CommandBarTextActiveKey;
        // General highlight keys, then smart tag and screen tip keys, each from the same-named
        // shell key.
        VsBrushKeys.HighlightKey = Microsoft.VisualStudio.Shell.VsBrushes.HighlightKey;
        VsBrushKeys.HighlightTextKey = Microsoft.VisualStudio.Shell.VsBrushes.HighlightTextKey;
        VsBrushKeys.SmartTagHoverBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.SmartTagHoverBorderKey;
        VsBrushKeys.SmartTagHoverFillKey = Microsoft.VisualStudio.Shell.VsBrushes.SmartTagHoverFillKey;
        VsBrushKeys.SmartTagHoverTextKey = Microsoft.VisualStudio.Shell.VsBrushes.SmartTagHoverTextKey;
        VsBrushKeys.ScreenTipBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.ScreenTipBackgroundKey;
        VsBrushKeys.ScreenTipBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.ScreenTipBorderKey;
        VsBrushKeys.ScreenTipTextKey = Microsoft.VisualStudio.Shell.VsBrushes.ScreenTipTextKey;
        // Branded UI, toolbox and panel hyperlink keys, with the hyperlink keys covering resting,
        // hover and pressed states.
        VsBrushKeys.BrandedUIBorderKey = Microsoft.VisualStudio.Shell.VsBrushes.BrandedUIBorderKey;
        VsBrushKeys.BrandedUIFillKey = Microsoft.VisualStudio.Shell.VsBrushes.BrandedUIFillKey;
        VsBrushKeys.ToolboxIconHighlightKey = Microsoft.VisualStudio.Shell.VsBrushes.ToolboxIconHighlightKey;
        VsBrushKeys.PanelHyperlinkKey = Microsoft.VisualStudio.Shell.VsBrushes.PanelHyperlinkKey;
        VsBrushKeys.PanelHyperlinkHoverKey = Microsoft.VisualStudio.Shell.VsBrushes.PanelHyperlinkHoverKey;
        VsBrushKeys.PanelHyperlinkPressedKey = Microsoft.VisualStudio.Shell.VsBrushes.PanelHyperlinkPressedKey;
        VsBrushKeys.ScrollBarBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.ScrollBarBackgroundKey;
        VsBrushKeys.StartPageTextHeadingKey = Microsoft.VisualStudio.Shell.VsBrushes.StartPageTextHeadingKey;
        // Only the background of the inactive data tip state is mapped, apart from the active data
        // tip keys above.
        VsBrushKeys.DebuggerDataTipInactiveBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.DebuggerDataTipInactiveBackgroundKey;
        VsBrushKeys.SortBackgroundKey = Microsoft.VisualStudio.Shell.VsBrushes.SortBackgroundKey;

    }
}
