using Xunit;

namespace Core.Tests.Utilities
{
    public class CipherHelperTests
    {
        [Fact]
        public void RaisesBigEndianNumbersToAPowerModuloTheModulus()
        {
            // 4^13 mod 497 = 445; the result is as long as the modulus.
            byte[] result = CipherHelper.c(new byte[] { 4 }, new byte[] { 0x01, 0xF1 }, new byte[] { 13 });

            Assert.Equal(new byte[] { 0x01, 0xBD }, result);
        }
    }
}
