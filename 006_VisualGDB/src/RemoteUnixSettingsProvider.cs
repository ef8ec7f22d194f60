using VisualGDBProjectHelpers;
using ZalmeZa;

/// <summary>
/// This class converts remote Unix build settings to the build provider format: the sources are
/// transferred before the build command runs, and a mounted source directory is kept as a mount.
/// </summary>
internal class RemoteUnixSettingsProvider : BuildSettingsProvider
{
    /// <summary>
    /// Converts a set of RemoteBuildSettings to the format used by the BuildProvider interface;
    /// input of any other type, or null, gives null.
    /// </summary>
    public CustomBuildSettings ConvertSettings(object settingsObj)
    {
        RemoteBuildSettings rs = settingsObj as RemoteBuildSettings;
        if (rs == null)
            return null;
        CustomBuildSettings bp = new CustomBuildSettings();
        bp.BuildActions = new CustomActionList();
        // A mounted directory needs no transfer; otherwise the sources go over before each build.
        if (rs.MountInfo == null && rs.MainSourceTransferCommand != null)
            bp.BuildActions.Add(rs.MainSourceTransferCommand);
        if (rs.BuildCommand != null)
            bp.BuildActions.Add(rs.BuildCommand);
        bp.CleanActions = new CustomActionList();
        if (rs.CleanCommand != null)
            bp.CleanActions.Add(rs.CleanCommand);
        if (rs.MountInfo != null)
            bp.MountedDirectories.Add(rs.MountInfo);
        bp.LaunchGDBSettings = rs.LaunchGDBSettings;
        bp.PreDebugActions = new CustomActionList();
        bp.BreakMode = InferiorBreakMode.CtrlC;
        return bp;
    }
}
