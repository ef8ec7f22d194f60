/*
 * Checks that an AddressInfoStore written with Save can be read back through FileAddressInfoStore
 * from the same stream. The store is filled with a source file, a function at 0x1000 and a line
 * entry, then saved to a temporary file and resolved without reopening the file.
 */
using System.IO;
using Xunit;

namespace Core.Tests.Debugging
{
    public class AddressInfoStoreTests
    {
        [Fact]
        public void FileStoreReadsWhatSaveWrote()
        {
            var store = new AddressInfoStore();
            store.SetSourceFile(1, "main.c");
            store.SetFunction(1, 0x1000, "main");
            store.SetLineInfo(0x1004, 1, 1, 12);

            string path = Path.GetTempFileName();
            try
            {
                // ReadWrite access lets Save write to the same stream that FileAddressInfoStore
                // then reads.
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
                {
                    store.Save(fs);
                    // The range covers the whole file, from offset 0 to its length after saving.
                    var fileStore = new FileAddressInfoStore(fs, 0, (ulong)fs.Length);
                    var info = fileStore.ResolveAddress(0);
                    Assert.Equal("main", info.FunctionName);
                    Assert.Equal(0x1000UL, info.FunctionAddr);
                    Assert.Equal("main.c", info.SourceFile);
                    Assert.Equal(12, info.LineNumber);
                }
            }
            finally
            {
                // The temporary file is removed even when an assertion fails.
                File.Delete(path);
            }
        }
    }
}
