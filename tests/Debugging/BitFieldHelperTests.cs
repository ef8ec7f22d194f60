/*
 * Checks BitFieldHelper's field access and its radix conversions on the value 0xA5, which is
 * binary 1010 0101. ExtractBits and SetBits take the value, the first bit and the width.
 */
using System;
using VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters;
using Xunit;

namespace Core.Tests.Debugging
{
    public class BitFieldHelperTests
    {
        [Fact]
        public void RegisterFieldsAreReadWrittenAndShownInEachRadix()
        {
            // Bits 4..7 of 0xA5 hold 0xA; replacing them with 0x3 keeps the other bits.
            Assert.Equal(0xAUL, BitFieldHelper.ExtractBits(0xA5, 4, 4));
            Assert.Equal(0x35UL, BitFieldHelper.SetBits(0xA5, 4, 4, 0x3));
            // Only the low 4 bits of 0x13 fit the 4-bit field, so the result is the same 0x35.
            Assert.Equal(0x35UL, BitFieldHelper.SetBits(0xA5, 4, 4, 0x13));

            Assert.Equal("1010", BitFieldHelper.FormatBinary(0xA5, 4, 4));
            // 0xA5 is 245 in octal. A 16-bit field is padded to six octal digits, since 0xFFFF is
            // 177777.
            Assert.Equal("000245", BitFieldHelper.FormatOctal(0xA5, 0, 16));
            Assert.Equal("0x00a5", BitFieldHelper.FormatAsStandaloneHex(0xA5, 0, 16, true));

            // The parsers accept spaces, apostrophes and a 0x prefix, as these cases show. 9 is
            // not an octal digit, so parsing it throws.
            Assert.Equal(0xA5UL, BitFieldHelper.ParseBinary("1010 0101"));
            Assert.Equal(0xA5UL, BitFieldHelper.ParseOctal("245"));
            Assert.Equal(0xA5UL, BitFieldHelper.ParseHex("0x00'a5"));
            Assert.Throws<FormatException>(() => BitFieldHelper.ParseOctal("9"));
        }
    }
}
