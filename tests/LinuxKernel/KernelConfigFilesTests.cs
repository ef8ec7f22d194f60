/*
 * Checks three kernel helpers: how a configuration option is written and parsed as a line, how a
 * makefile item list wraps, and that a kernel pack cache records the kernel release in metadata
 * that an inspector reads back.
 */
using System;
using System.IO;
using VisualGDB.LinuxKernel;
using Xunit;

namespace Core.Tests.LinuxKernel
{
    public class KernelConfigFilesTests
    {
        [Fact]
        public void OptionLinesAreWrittenInTheirSetAndUnsetForms()
        {
            Assert.Equal("CONFIG_DEBUG_INFO=y", KConfigValueCollection.FormatLine("DEBUG_INFO", "y"));
            // The value n is written in the commented-out unset form, not as CONFIG_MODULES=n.
            Assert.Equal("# CONFIG_MODULES is not set", KConfigValueCollection.FormatLine("MODULES", "n"));
            // A null value is also written as unset, so parsing that line gives the key without
            // its CONFIG_ prefix and the value n.
            var line = KConfigValueCollection.ParseLine(KConfigValueCollection.FormatLine("MODULES", null));
            Assert.Equal("MODULES", line.Key);
            Assert.Equal("n", line.Value);
        }

        [Fact]
        public void MakefileListsWrapAfterTheItemLimit()
        {
            Assert.Equal("a.o b.o c.o", MakefileFormatter.JoinItems(new[] { "a.o", "b.o", "c.o" }, 0));
            // With a limit of 2, the line breaks after the second item with a backslash
            // continuation, and the third item starts on a tab-indented line; a limit of 0 keeps
            // every item on one line.
            Assert.Equal("a.o b.o \\\n\tc.o", MakefileFormatter.JoinItems(new[] { "a.o", "b.o", "c.o" }, 2));
        }

        [Fact]
        public void APackMadeForAKernelVersionRecordsItsReleaseInTheMetadata()
        {
            string dir = Path.Combine(Path.GetTempPath(), "kpack-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                using (var cache = new KernelPackCache(dir, new KernelVersion { Release = "5.4.0-42-generic", Version = "#46-Ubuntu SMP" }))
                    cache.EnsureMetadata(true);
                using (var pack = new KernelBinaryInspector(Path.Combine(dir, KernelBinaryInspector.PackFileName), false))
                    Assert.Equal("5.4.0-42-generic", pack.ReadMetadata()[ProcessorMode.KernelRelease]);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
