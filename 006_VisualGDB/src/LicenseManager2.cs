using System;
using Microsoft.Win32;

/// <summary>
/// Holds the licence state of this installation. Refresh reads the stored registration key and
/// has the licence server confirm it; until the server confirms a key, nothing is licensed.
/// </summary>
public class LicenseManager2
{
    public static readonly LicenseManager2 Instance = new LicenseManager2();

    const string SettingsKeyPath = "SOFTWARE\\Dravidor\\VisualGDB\\VisualKernel\\Settings";

    public bool IsLicensed { get; private set; }

    /// <summary>
    /// Feature bits of the confirmed key; 0 while nothing is licensed.
    /// </summary>
    public uint Features { get; private set; }

    /// <summary>
    /// Text describing the licence, or null when there is none.
    /// </summary>
    public string LicenseText { get; private set; }

    /// <summary>
    /// Reason given for the last refusal.
    /// </summary>
    public string LastError { get; private set; }

    /// <summary>
    /// The licence server client that confirms keys.
    /// </summary>
    public object Client
    {
        get { return LicenseClient.Instance; }
    }

    public void Refresh()
    {
        byte[] key = null;
        try
        {
            using (var settings = Registry.CurrentUser.OpenSubKey(SettingsKeyPath))
                key = settings?.GetValue("RegistrationKey") as byte[];
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }

        bool accepted = LicenseClient.Instance.ValidateKey(key, out string message);
        IsLicensed = accepted;
        if (!accepted)
        {
            Features = 0;
            LicenseText = null;
            LastError = message;
        }
    }

    /// <summary>
    /// True when a confirmed licence covers the feature bit.
    /// </summary>
    public bool HasFeature(int bit)
    {
        return IsLicensed && (bit < 0 || (Features & (1u << bit)) != 0);
    }
}
