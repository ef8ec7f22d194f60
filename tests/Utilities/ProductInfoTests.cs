using Xunit;

namespace Core.Tests.Utilities
{
	public class ProductInfoTests
	{
		[Fact]
		public void ShortVersionsKeepTheFirstThreeParts()
		{
			Assert.Equal("5.6.105", ProductInfo.ThreePartVersion);
			Assert.Equal("4.1.103", BuildInfo.ShortVersion);
			Assert.Equal("3.1.9", VisualGDBVersion.Constants.EngineVersion);
		}
	}
}
