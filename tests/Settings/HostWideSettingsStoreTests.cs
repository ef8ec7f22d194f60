/*
 * Checks the per-host settings store, which saves settings under an SSHConnections folder inside
 * the config folder redirected through XDG_CONFIG_HOME. Settings are read with GetSettings, put
 * back with SetSettings and written with Save. A new store reads what earlier stores saved.
 */
using System;
using System.IO;
using Xunit;

namespace Core.Tests.Settings
{
    public class HostWideSettingsStoreTests : IDisposable
    {
        readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly string dir = Path.Combine(Path.GetTempPath(), "hostsettings-" + Guid.NewGuid().ToString("N"));

        public HostWideSettingsStoreTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "VisualGDB", "SSHConnections"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SavedHostSettingsAreReadBackByAnotherStore()
        {
            var store = new HostWideSettingsStore();
            // The returned settings are a copy: changes take effect only after SetSettings and
            // reach disk only after Save.
            var settings = store.GetSettings("buildhost");
            settings.TemporaryDirectory = "/var/tmp";
            settings.CommandLineLengthLimit = 100000;
            settings.DisableX11 = true;
            store.SetSettings("buildhost", settings);
            store.Save();

            // Lookup ignores case, but HostName keeps the case it was saved with.
            var read = new HostWideSettingsStore().GetSettings("BUILDHOST");
            Assert.Equal("buildhost", read.HostName);
            Assert.Equal("/var/tmp", read.TemporaryDirectory);
            Assert.Equal(100000, read.CommandLineLengthLimit);
            Assert.True(read.DisableX11);
        }

        [Fact]
        public void UnknownHostsGetDefaultsAndAFreshStoreKeepsHostsAlreadySaved()
        {
            var first = new HostWideSettingsStore();
            var unknown = first.GetSettings("other");
            Assert.Equal("/tmp", unknown.TemporaryDirectory);
            Assert.Equal(4096, unknown.CommandLineLengthLimit);
            Assert.True(unknown.Valid);
            // A null host gives settings that are not Valid.
            Assert.False(first.GetSettings(null).Valid);
            // The static Default has no temporary directory, unlike the "/tmp" default GetSettings
            // fills in for an unknown host.
            Assert.Null(HostWideSettingsStore.HostSettings.Default.TemporaryDirectory);

            first.SetSettings("one", unknown);
            first.Save();
            var second = new HostWideSettingsStore();
            second.SetSettings("two", unknown);
            second.Save();
            // The second store was created after "one" was saved, so it kept that host, and its
            // own save leaves two hosts on disk.
            Assert.Equal(2, new HostWideSettingsStore().GetAllSettings().Count);

            // Removal ignores case and changes the in-memory list without a Save.
            second.RemoveSettings("ONE");
            Assert.Single(second.GetAllSettings());

            // HostSettings is a value type: renamed is an independent copy, which is why the next
            // comparison can come out false.
            var renamed = unknown;
            renamed.HostName = "elsewhere";
            // IsEquivalentTo ignores HostName but compares TemporaryDirectory.
            Assert.True(unknown.IsEquivalentTo(renamed));
            renamed.TemporaryDirectory = "/scratch";
            Assert.False(unknown.IsEquivalentTo(renamed));
        }
    }
}
