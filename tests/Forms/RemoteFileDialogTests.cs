using System.Collections.Generic;
using Xunit;

namespace Core.Tests.Forms
{
    // The dialog itself cannot be built here: its icons come from a resource file that is not in
    // the tree. The listing order it shows is tested on its own.
    public class RemoteFileDialogTests
    {
        [Fact]
        public void ListingsPutFoldersFirstAndKeepTheOrderOfEachKind()
        {
            var shortListing = new List<string> { "b.txt", "z/", "a.out*", "lib/", "link@" };
            Assert.Equal(new[] { "z/", "lib/", "b.txt", "a.out*", "link@" }, RemoteFileDialog.SortEntries(shortListing));

            // In long listings the type mark decides, including links to folders.
            var longListing = new List<string> { "- notes/", "ld docs", "d src", "l- cfg", "dx" };
            Assert.Equal(new[] { "ld docs", "d src", "- notes/", "l- cfg", "dx" }, RemoteFileDialog.SortEntries(longListing, true));
        }
    }
}
