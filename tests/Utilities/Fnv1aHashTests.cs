using Xunit;

namespace Core.Tests.Utilities
{
	public class Fnv1aHashTests
	{
		[Fact]
		public void GivesThe32BitFnv1aHashOfTheText()
		{
			// Published FNV-1a test values; for ASCII text the UTF-16 units equal the bytes.
			Assert.Equal(0x811c9dc5u, Fnv1aHash.ComputeHash(""));
			Assert.Equal(0xe40c292cu, Fnv1aHash.ComputeHash("a"));
			Assert.Equal(0xbf9cf968u, Fnv1aHash.ComputeHash("foobar"));
			Assert.Equal(0u, Fnv1aHash.ComputeHash(null));
		}
	}
}
