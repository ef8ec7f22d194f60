/*
 * Checks that DigitConverter turns uint arrays into little-endian bytes and back. It rejects a
 * byte count that is not a multiple of four, and a null input.
 */
using System;
using Xunit;

namespace Core.Tests.Utilities
{
    public class DigitConverterTests
    {
        [Fact]
        public void DigitsRoundTripThroughLittleEndianBytes()
        {
            byte[] bytes = DigitConverter.ToBytes(new uint[] { 0x01020304, 0xffffffff });
            Assert.Equal(new byte[] { 4, 3, 2, 1, 0xff, 0xff, 0xff, 0xff }, bytes);
            Assert.Equal(new uint[] { 0x01020304, 0xffffffff }, DigitConverter.ToUInts(bytes));
            Assert.Empty(DigitConverter.ToUInts(new byte[0]));
            // Six bytes do not make a whole number of four-byte digits, and the exception names
            // the bytes parameter.
            Assert.Equal("bytes", Assert.Throws<ArgumentException>(() => DigitConverter.ToUInts(new byte[6])).ParamName);
            Assert.Throws<ArgumentNullException>(() => DigitConverter.ToBytes(null));
        }
    }
}
