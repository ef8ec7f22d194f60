/// <summary>
/// Features whose use is checked against the licence while running.
/// </summary>
public enum LicenseFeature
{
    Debugging = 3,
}
