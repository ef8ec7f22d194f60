/*
 * Checks WriteSignedLeb128, which writes seven bits per byte, lowest first, with the top bit
 * meaning another byte follows. It stops once the remaining value is pure sign matching bit 6 of
 * the last byte.
 */
using System.IO;
using Xunit;

namespace Core.Tests.Build
{
    public class SignedLeb128WriterTests
    {
        /// <summary>
        /// 64 needs two bytes because 0x40 alone has bit 6 set and would read as negative.
        /// long.MinValue takes nine zero groups for its low 63 bits and then 0x7f.
        /// </summary>
        [Theory]
        [InlineData(63L, new byte[] { 0x3f })]
        [InlineData(64L, new byte[] { 0xc0, 0x00 })]
        [InlineData(-64L, new byte[] { 0x40 })]
        [InlineData(-65L, new byte[] { 0xbf, 0x7f })]
        [InlineData(long.MinValue, new byte[] { 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x7f })]
        public void NumbersAreWrittenInSevenBitGroupsWithTheSignInTheLastByte(long value, byte[] expected)
        {
            var stream = new MemoryStream();
            SignedLeb128Writer.WriteSignedLeb128(stream, value);
            Assert.Equal(expected, stream.ToArray());
        }
    }
}
