/*
 * Builds a temporary tree with a read-only file two folders down, then checks that
 * FileHelper.DeleteFiles removes the whole root folder.
 */
using System;
using System.IO;
using Xunit;

namespace Core.Tests.FilesAndLists
{
    public class FileHelperTests
    {
        [Fact]
        public void DeleteFilesRemovesTheWholeTreeWithReadOnlyFiles()
        {
            // A new GUID per run keeps the root from clashing with any earlier folder.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(root, "sub", "deeper"));
            File.WriteAllText(Path.Combine(root, "a.txt"), "a");
            string readOnly = Path.Combine(root, "sub", "deeper", "b.txt");
            File.WriteAllText(readOnly, "b");
            // The read-only attribute is the case under test: the delete is expected to succeed
            // anyway.
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);

            FileHelper.DeleteFiles(root, null);

            Assert.False(Directory.Exists(root));
        }
    }
}
