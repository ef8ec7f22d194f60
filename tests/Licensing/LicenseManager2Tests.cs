/*
 * Writes an arbitrary eight-byte binary value as the registration key under the current user's
 * settings key, then checks that the licence manager refuses it, reports no licence or feature,
 * and makes feature verification throw; the previous value is restored afterwards.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace Core.Tests.Licensing
{
    /// <summary>
    /// The "Registry" collection keeps xunit from running this test in parallel with other tests in
    /// that collection, which share the same registry values.
    /// </summary>
    [Collection("Registry")]
    public class LicenseManager2Tests
    {
        /// <summary>
        /// The path is read by reflection from the manager's private static field, so the test
        /// writes where the manager reads.
        /// </summary>
        static readonly string SettingsKeyPath = (string)typeof(LicenseManager2).GetField("SettingsKeyPath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);

        [Fact]
        public void StoredKeyIsRefusedAndLicensedUseIsStopped()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKeyPath))
            {
                // The previous value is kept so the finally block can put it back.
                object previous = key.GetValue("RegistrationKey");
                key.SetValue("RegistrationKey", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, RegistryValueKind.Binary);
                try
                {
                    // Refresh makes the singleton read the value just written.
                    LicenseManager2.Instance.Refresh();
                    Assert.False(LicenseManager2.Instance.IsLicensed);
                    Assert.False(LicenseManager2.Instance.HasFeature((int)LicenseFeature.Debugging));
                    Assert.Contains("refused", LicenseManager2.Instance.LastError);
                    // Verify reports an unlicensed feature by throwing
                    // UnauthorizedAccessException.
                    Assert.Throws<UnauthorizedAccessException>(() => LicenseVerifier.Verify(LicenseFeature.Debugging));
                }
                finally
                {
                    // Restores the earlier value, or removes the test value if there was none;
                    // passing false to DeleteValue keeps it from throwing when the value is
                    // absent.
                    if (previous != null)
                        key.SetValue("RegistrationKey", previous);
                    else
                        key.DeleteValue("RegistrationKey", false);
                }
            }
        }
    }
}
