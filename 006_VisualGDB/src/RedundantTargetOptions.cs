/*
 * Couples a redundant-target hide mode with a hidden flag, both set only through the constructor.
 */
using VisualGDB.Backend.Subsystems.Build.CMake;

public struct RedundantTargetOptions
{
    public CMakeBuildSubsystemSettings.RedundantTargetHideMode HideMode;
    public bool IsHidden;

    public RedundantTargetOptions(CMakeBuildSubsystemSettings.RedundantTargetHideMode mode, bool b)
    {
        HideMode = mode;
        IsHidden = b;
    }
}
