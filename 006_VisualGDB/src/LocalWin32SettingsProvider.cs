using VisualGDBProjectHelpers;
using ZalmeZa;

/// <summary>
/// This class converts local Win32 build settings to the build provider format
/// </summary>
internal class LocalWin32SettingsProvider : BuildSettingsProvider
{
    /// <summary>
    /// Converts a set of BasicBuildSettings to the format used by the BuildProvider interface.
    /// </summary>
    public CustomBuildSettings ConvertSettings(object bbsObj)
    {
        // Input of any other type, or null, returns null rather than throwing.
        BasicBuildSettings bs = bbsObj as BasicBuildSettings;
        if (bs == null)
            return null;
        CustomBuildSettings bp = new CustomBuildSettings();
        // Lists are always created, even when a command is null, so callers get empty lists
        // instead of null.
        bp.BuildActions = new VisualGDBProjectHelpers.CustomActionList();
        if (bs.BuildCommand != null )
            bp.BuildActions.Add(bs.BuildCommand);
        bp.CleanActions = new VisualGDBProjectHelpers.CustomActionList();
        if (bs.CleanCommand != null)
            bp.CleanActions.Add(bs.CleanCommand);
        bp.LaunchGDBSettings = bs.LaunchGDBSettings;
        bp.PreDebugActions = new VisualGDBProjectHelpers.CustomActionList();
        // Break mode is fixed to CtrlC regardless of the incoming settings.
        bp.BreakMode = InferiorBreakMode.CtrlC;
        bp.GenerateCtrlBreakInsteadOfCtrlC = bs.GenerateCtrlBreakInsteadOfCtrlC;
        return bp;
    }
}
