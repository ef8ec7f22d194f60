/// <summary>
/// Checks that the licence covers a product feature.
/// </summary>
public static class LicenseChecker
{
    public enum VisualKernelFeature
    {
        EmbeddedProjects = 8,
    }

    public static bool IsEnabled(VisualKernelFeature feature, bool showMessage)
    {
        // HasFeature reads the value as a bit index, so EmbeddedProjects tests bit 8 (mask 256) of
        // the confirmed key's features.
        if (LicenseManager2.Instance.HasFeature((int)feature))
            return true;
        // The refusal message ends with the manager's last error.
        if (showMessage)
            MessageDialogs.ShowError("This feature requires a licence: " + feature + ". " + LicenseManager2.Instance.LastError, new object[0]);
        return false;
    }
}
