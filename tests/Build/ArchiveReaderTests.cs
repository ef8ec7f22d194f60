using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Core.Tests.Build
{
    public class ArchiveReaderTests
    {
        [Fact]
        public void MembersListsArchiveEndingInPaddedOddSizedMember()
        {
            // "ar" pads a member of odd size with one "\n" so the next header starts at an even offset.
            string header = "a.o/".PadRight(16) + "0".PadRight(12) + "0".PadRight(6) + "0".PadRight(6) + "644".PadRight(8) + "3".PadRight(10) + "`\n";
            byte[] archive = Encoding.ASCII.GetBytes("!<arch>\n" + header + "abc\n");

            using (var reader = new ArchiveReader(new MemoryStream(archive)))
            {
                var names = reader.Members.Select(m => m.header.Name).ToArray();
                Assert.Equal(new[] { "a.o/" }, names);
            }
        }
    }
}
