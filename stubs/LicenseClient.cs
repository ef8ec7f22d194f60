// Stand-in for the client of the vendor's licence server, which cannot be reached here.
// It accepts no key: every activation or validation request is refused.
using System;
using System.Diagnostics;

public class LicenseClient : BigIntegerHolder
{
    public static readonly LicenseClient Instance = new LicenseClient();

    object m_ExternalCommandProvider;

    /// <summary>
    /// True when this process is the small debugger stub launched by the debug engine rather than
    /// a full program instance.
    /// </summary>
    public bool IsDebuggerStub
    {
        get { return Process.GetCurrentProcess().ProcessName.IndexOf("stub", StringComparison.OrdinalIgnoreCase) >= 0; }
    }

    /// <summary>
    /// Registers the object that runs licence-related commands for external tools; null removes it.
    /// </summary>
    public void InstallExternalCommandProvider(object provider)
    {
        m_ExternalCommandProvider = provider;
    }

    /// <summary>
    /// Asks the licence server whether the stored key is valid. The server is not available, so the
    /// answer is always a refusal, with the reason in message.
    /// </summary>
    public bool ValidateKey(byte[] key, out string message)
    {
        message = key == null || key.Length == 0 ? "No registration key is installed." : "The licence server refused the registration key.";
        return false;
    }
}
