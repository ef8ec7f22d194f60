/*
 * Checks the text an annotated memory region shows: its address range, name and kind, and a
 * location made of the file name and a one-based line.
 */
using GalleRio;
using Xunit;

namespace Core.Tests.GalleRio
{
	public class AnnotatedMemoryRegionTests
	{
		[Fact]
		public void RegionShowsItsAddressRangeKindAndSourceLine()
		{
			var code = new AnnotatedMemoryRegion { Address = 0x8000100, Size = 0x24, IsCode = true, Name = "main", File = "/src/app/main.c", Line = 9 };
			// The end is Address + Size: 0x8000100 + 0x24 = 0x8000124.
			Assert.Equal("0x8000100 - 0x8000124: main (code)", code.ToString());
			Assert.Equal("main.c: 10", code.UserFriendlyLocation);

			var data = new AnnotatedMemoryRegion { Address = 0x20000000, Size = 4, Name = "counter" };
			Assert.Equal("0x20000000 - 0x20000004: counter (data)", data.ToString());
			Assert.Equal("", data.UserFriendlyLocation);
		}
	}
}
