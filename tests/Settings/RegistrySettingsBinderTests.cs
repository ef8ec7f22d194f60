/*
 * Checks that RegistrySettingsBinder saves a settings object's fields as registry values and loads
 * them back. It covers nested structs, enums stored by name, renamed values, fields routed through
 * a binding type, and values equal to the defaults, which are left out. Each run uses its own key
 * under HKCU and deletes it afterwards.
 */
using System;
using System.Reflection;
using GalleRio.Settings;
using Microsoft.Win32;
using Xunit;

namespace Core.Tests.Settings
{
    /// <summary>
    /// xUnit runs tests in the same collection one after another, so registry tests do not overlap.
    /// </summary>
    [Collection("Registry")]
    public class RegistrySettingsBinderTests
    {
        public enum Mode { First, Second }

        public class SampleSettings : IReflectableSettings
        {
            /// <summary>
            /// A nested struct field; its SDKPath is restored after loading.
            /// </summary>
            public ToolSettings Tools;
            public int Timeout = 100;
            public bool Enabled = true;
            /// <summary>
            /// The value is stored under "StoredMode" instead of the field name, as the enum name
            /// "Second".
            /// </summary>
            [SettingName("StoredMode")]
            public Mode Mode;
            /// <summary>
            /// Saving and loading this field go through LiveValueBinding instead of using the field
            /// directly.
            /// </summary>
            [TargetType(typeof(LiveValueBinding))]
            public int LiveValue;

            public struct ToolSettings
            {
                public string SDKPath;
            }

            /// <summary>
            /// Returning false means every field is reflected.
            /// </summary>
            public bool ShouldSkipReflectingField(FieldInfo fld) => false;
            public void Save() { }
            /// <summary>
            /// A fresh instance holds the defaults (Timeout 100, Enabled true) that SaveToReg
            /// compares against.
            /// </summary>
            public object GetDefaultSettings() => new SampleSettings();
        }

        public class LiveValueBinding
        {
            /// <summary>
            /// Static, so the test can set and check what the binding saw.
            /// </summary>
            public static int Current;

            public void ReadField(FieldInfo field, ref object value) => Current = (int)value;
            /// <summary>
            /// During saving, the value comes from Current, so 7 is stored even though
            /// saved.LiveValue is 0.
            /// </summary>
            public void WriteField(FieldInfo field, ref object value) => value = Current;
        }

        [Fact]
        public void SavedSettingsLoadAgainAndDefaultsAreNotStored()
        {
            string path = "SOFTWARE\\Core.Tests\\" + Guid.NewGuid().ToString("N");
            try
            {
                var saved = new SampleSettings { Timeout = 250, Enabled = false, Mode = Mode.Second };
                saved.Tools.SDKPath = "/opt/sdk";
                LiveValueBinding.Current = 7;
                using (var key = Registry.CurrentUser.CreateSubKey(path))
                    RegistrySettingsBinder.SaveToReg(saved, key, null, saved.GetDefaultSettings());

                var loaded = new SampleSettings();
                using (var key = Registry.CurrentUser.OpenSubKey(path))
                {
                    Assert.Equal("Second", key.GetValue("StoredMode"));
                    RegistrySettingsBinder.LoadFromReg(loaded, key, null);
                }
                Assert.Equal(250, loaded.Timeout);
                Assert.False(loaded.Enabled);
                Assert.Equal(Mode.Second, loaded.Mode);
                Assert.Equal("/opt/sdk", loaded.Tools.SDKPath);
                Assert.Equal(7, loaded.LiveValue);
                LiveValueBinding.Current = 0;
                using (var key = Registry.CurrentUser.OpenSubKey(path))
                    RegistrySettingsBinder.LoadFromReg(new SampleSettings(), key, null);
                // Loading again calls ReadField with the stored 7, which sets Current back from 0.
                Assert.Equal(7, LiveValueBinding.Current);

                saved.Timeout = 100;
                using (var key = Registry.CurrentUser.CreateSubKey(path))
                {
                    RegistrySettingsBinder.SaveToReg(saved, key, null, saved.GetDefaultSettings());
                    // The key already held 250, so this null shows that saving a default value
                    // removes the old registry value.
                    Assert.Null(key.GetValue("Timeout"));
                }
            }
            finally
            {
                // With false as the second argument, a missing key does not throw.
                Registry.CurrentUser.DeleteSubKeyTree(path, false);
            }
        }
    }
}
