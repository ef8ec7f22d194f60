using System;

/// <summary>
/// Checks that the licence covers a feature before it is used.
/// </summary>
public static class FeatureGate
{
    public enum FeatureFlag
    {
        None = -1,
        Reader,
        Writer,
        Executor,
        Debugger,
        Auditor,
        Admin,
    }

    /// <summary>
    /// True when the licence covers the feature (None needs only a licence). When it does not and
    /// showMessage is set, the user is told why.
    /// </summary>
    public static bool IsFeatureEnabled(FeatureFlag feature, bool showMessage)
    {
        if (LicenseManager2.Instance.HasFeature((int)feature))
            return true;
        if (showMessage)
            MessageDialogs.ShowError("This feature requires a licence: " + feature + ". " + LicenseManager2.Instance.LastError, new object[0]);
        return false;
    }
}
