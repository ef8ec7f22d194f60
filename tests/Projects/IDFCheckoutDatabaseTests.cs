/*
 * Checks how a stored list of IDF checkouts loads and finds the checkout a project asks for, how
 * the SDK kind is told from a checked-out tree, and how a device name maps to its own directory.
 * Each test gets its own temp folder, made in the constructor and deleted with its contents in
 * Dispose; xUnit creates a new instance for every test.
 */
using System;
using System.IO;
using System.Reflection;
using BSPEngine;
using VisualGDB.Backend;
using VisualGDB.WPF.Embedded;
using Xunit;
using static VisualGDB.WPF.Embedded.IDFCheckoutDatabase;

namespace Core.Tests.Projects
{
    public class IDFCheckoutDatabaseTests : IDisposable
    {
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "idf-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        string Write(string relativePath, string text)
        {
            string path = Path.Combine(dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void AStoredCheckoutListFindsTheCheckoutAProjectAsksFor()
        {
            string file = Write(DatabaseFileName, @"<IDFCheckoutDatabase><Checkouts>
  <IDFCheckout><Type>ESPIDF</Type><Version>v4.4</Version><Subdirectory>esp-idf/v4.4</Subdirectory></IDFCheckout>
  <IDFCheckout><Type>ESPIDF</Type><Version>v4.4</Version><Subdirectory>esp-idf/v4.4-b</Subdirectory></IDFCheckout>
  <IDFCheckout><Type>ESPADF</Type><Version>v2.4</Version><Subdirectory>esp-adf/v2.4</Subdirectory></IDFCheckout>
</Checkouts></IDFCheckoutDatabase>");
            var database = XmlTools.LoadObject<IDFCheckoutDatabase>(file);

            // Two checkouts share v4.4, and the exact subdirectory picks the second. When no
            // subdirectory matches, the version alone picks the first of the two.
            var wanted = new IDFCheckout { Version = "v4.4", Subdirectory = "esp-idf/v4.4-b" };
            Assert.Same(database.Checkouts[1], database.TryLocateBestMatch(wanted));
            wanted.Subdirectory = "elsewhere";
            Assert.Same(database.Checkouts[0], database.TryLocateBestMatch(wanted));
            // Version and subdirectory equal the ESPADF entry's, yet a wanted checkout with its
            // Type left unset gets null.
            Assert.Null(database.TryLocateBestMatch(new IDFCheckout { Version = "v2.4", Subdirectory = "esp-adf/v2.4" }));
            Assert.Equal("ESP-ADF", database.Checkouts[2].UserFriendlyType);

            // ADF is CMake-compatible when components/adf_utils/CMakeLists.txt exists under the
            // checkout's subdirectory below the given base folder; the IDF entry has no such file.
            Write("esp-adf/v2.4/components/adf_utils/CMakeLists.txt", "");
            Assert.True(database.Checkouts[2].IsCMakeCompatibleADF(dir));
            Assert.False(database.Checkouts[0].IsCMakeCompatibleADF(dir));
        }

        [Fact]
        public void NoMatchGivesNullOrTheFirstCheckoutWhenAskedFor()
        {
            var list = new[] { new IDFCheckout { Version = "v5.0", Subdirectory = "a" } };
            var other = new IDFCheckout { Version = "v3.3", Subdirectory = "a" };
            // With no match, the static form gives null unless fallback is asked for; fallback
            // then returns the first entry, even for a null wanted checkout. A null list still
            // gives null.
            Assert.Null(TryLocateBestMatch(list, other));
            Assert.Same(list[0], TryLocateBestMatch(list, other, true));
            Assert.Same(list[0], TryLocateBestMatch(list, null, true));
            Assert.Null(TryLocateBestMatch(null, other, true));
        }

        [Fact]
        public void TheSdkKindIsDetectedFromTheCheckedOutTree()
        {
            // The rtos tree is told by components/esp8266 even though its project.mk mentions
            // ADF_PATH. Without that folder, ADF_PATH gives ESPADF and IDF_PATH gives ESPIDF. A
            // folder with no project.mk falls back to ESPIDF.
            Directory.CreateDirectory(Path.Combine(dir, "rtos", "components", "esp8266"));
            Write("rtos/project.mk", "include $(ADF_PATH)/x.mk");
            Write("adf/project.mk", "include $(ADF_PATH)/x.mk");
            Write("idf/project.mk", "include $(IDF_PATH)/x.mk");

            Assert.Equal(SDKType.RTOS_SDK, DetectSDKType(Path.Combine(dir, "rtos")));
            Assert.Equal(SDKType.ESPADF, DetectSDKType(Path.Combine(dir, "adf")));
            Assert.Equal(SDKType.ESPIDF, DetectSDKType(Path.Combine(dir, "idf")));
            Assert.Equal(SDKType.ESPIDF, DetectSDKType(Path.Combine(dir, "missing")));
        }

        [Fact]
        public void OnlyDevicesWithTheirOwnDirectoryInTheCheckoutAreSupported()
        {
            // The static _Instance is swapped by reflection for rules whose device-specific
            // directory is components, and put back in finally so other tests see the original
            // rules.
            var rules = typeof(RegularExpressionCollection).GetField("_Instance", BindingFlags.NonPublic | BindingFlags.Static);
            object original = rules.GetValue(null);
            rules.SetValue(null, new RegularExpressionCollection { ESPIDF = new RegularExpressionCollection.ESPIDFRegexes { DeviceSpecificDirectories = "components" } });
            try
            {
                Directory.CreateDirectory(Path.Combine(dir, "components", "esp32"));
                // ESP32 resolves to the lower-case folder components/esp32; ESP32C3 has no folder,
                // so it gives null.
                Assert.Equal("esp32", EspIdfProjectSubsystem.ResolveDeviceVariant("ESP32", dir));
                Assert.Null(EspIdfProjectSubsystem.ResolveDeviceVariant("ESP32C3", dir));
            }
            finally
            {
                rules.SetValue(null, original);
            }
        }
    }
}
