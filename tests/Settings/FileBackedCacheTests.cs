/*
 * Checks FileBackedCache, which keeps an object in an XML file under the user config folder.
 * Refresh reloads the file only when it changed on disk and passes the result to Store. Save
 * writes what Produce returns and keeps the previous file as ".old". The config folder is
 * redirected through XDG_CONFIG_HOME for the test's lifetime.
 */
using System;
using System.IO;
using Xunit;

namespace Core.Tests.Settings
{
    public class FileBackedCacheTests : IDisposable
    {
        /// <summary>
        /// The old value is kept so Dispose can restore it; restoring null removes the variable
        /// again.
        /// </summary>
        readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly string _dir = Path.Combine(Path.GetTempPath(), "filecache-" + Guid.NewGuid().ToString("N"));

        public FileBackedCacheTests()
        {
            // The roaming data folder is pointed at a temporary folder.
            Directory.CreateDirectory(Path.Combine(_dir, "VisualGDB"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Store runs on every load and counts it; Produce supplies the names for Save. Current
        /// calls Refresh before returning the names.
        /// </summary>
        class NameList : FileBackedCache<string[]>
        {
            public string[] Names;
            public int Loads;
            public NameList() : base("names.xml") { }
            protected override void Store(string[] obj) { Names = obj; Loads++; }
            protected override string[] Produce() => Names;
            public string[] Current { get { Refresh(); return Names; } }
        }

        [Fact]
        public void ChangesOnDiskAreReloadedAndOwnSavesAreNot()
        {
            string file = Path.Combine(_dir, "VisualGDB", "names.xml");
            var writer = new NameList();
            var reader = new NameList();
            // With no file yet, Current is null and Store is never called.
            Assert.Null(reader.Current);
            Assert.Equal(0, reader.Loads);

            writer.Names = new[] { "a", "b" };
            writer.Save();
            // The first save has no earlier file, so no backup is made.
            Assert.False(File.Exists(Path.ChangeExtension(file, ".old")));
            int version = reader.Version;
            Assert.Equal(new[] { "a", "b" }, reader.Current);
            // The reader's first load leaves Version as it was; only the later reload of a changed
            // file raises it.
            Assert.Equal(version, reader.Version);
            Assert.Equal(1, reader.Loads);

            // The writer does not reload what it saved itself; the reader sees the change,
            // and the previous file is kept as a backup.
            writer.Names = new[] { "c" };
            writer.Save();
            writer.Names = new[] { "unsaved" };
            // The writer still holds the unsaved names, which shows Refresh did not reload the
            // file it had just saved itself.
            Assert.Equal(new[] { "unsaved" }, writer.Current);
            // Moving the write time forward makes sure the reader sees a newer time than the one
            // it loaded.
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(1));
            Assert.Equal(new[] { "c" }, reader.Current);
            Assert.True(reader.Version > version);
            Assert.Contains("<string>a</string>", File.ReadAllText(Path.ChangeExtension(file, ".old")));

            File.Delete(file);
            Assert.Null(reader.Current);
            // Loads reaches 3: the first load, the reload of "c", and the deletion, which hands
            // null to Store.
            Assert.Equal(3, reader.Loads);
        }
    }
}
