/*
 * Checks that ConnectionAliasStore saves an alias both to its own cache and to a props file. The
 * props file sets RemoteBuildHost to user@host whenever the build host equals alias:NAME. The test
 * points the XDG data and config folders at a temporary folder, so the store and the
 * special-folder lookup both resolve there. It restores them in finally.
 */
using System;
using System.IO;
using Xunit;
using ZalmeZa.Commands;

namespace Core.Tests.Connections
{
    public class ConnectionAliasStoreTests
    {
        [Fact]
        public void SavingAnAliasWritesThePropsFileThatMapsItToItsHost()
        {
            // The alias cache lives in the roaming and the props file in the local data folder;
            // both are pointed at a temporary folder.
            string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string dir = Path.Combine(Path.GetTempPath(), "aliasstore-" + Guid.NewGuid().ToString("N"));
            // The SSHConnections subfolder is created up front under the temporary root.
            Directory.CreateDirectory(Path.Combine(dir, "VisualGDB", "SSHConnections"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            try
            {
                var store = new ConnectionAliasStore();
                store.SaveAlias(new ConnectionAliasStore.AliasRecord { AliasName = "board", Target = new RemoteHostSettings { Transport = TransportType.SSH, UserName = "pi", HostName = "raspberry" } }, true);
                // An alias with no target is saved as well, but it must not produce an entry in
                // the props file.
                store.SaveAlias(new ConnectionAliasStore.AliasRecord { AliasName = "empty" }, true);

                string props = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VisualGDB", ConnectionAliasStore.PropsFileName));
                // The entry's condition compares against "alias:" plus the alias name, and its
                // value is the target's user and host joined with '@'.
                Assert.Contains("<RemoteBuildHost Condition=\"'$(RemoteBuildHost)' == 'alias:board'\">pi@raspberry</RemoteBuildHost>", props);
                Assert.DoesNotContain("alias:empty", props);
                // GetTarget reads the saved alias back and returns the host it was given.
                Assert.Equal("raspberry", store.GetTarget("board").HostName);
            }
            finally
            {
                // Restoring happens before the folder is deleted, even when an assertion has
                // failed.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
                Directory.Delete(dir, true);
            }
        }
    }
}
