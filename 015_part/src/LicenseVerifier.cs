using System;

/// <summary>
/// Stops an operation that the licence does not cover.
/// </summary>
public static class LicenseVerifier
{
    /// <summary>
    /// Throws UnauthorizedAccessException unless the current licence covers the feature.
    /// </summary>
    public static void Verify(LicenseFeature feature)
    {
        if (!LicenseManager2.Instance.IsLicensed)
            LicenseManager2.Instance.Refresh();
        if (!LicenseManager2.Instance.HasFeature((int)feature))
            throw new UnauthorizedAccessException("The licence does not cover " + feature + ". " + LicenseManager2.Instance.LastError);
    }
}
