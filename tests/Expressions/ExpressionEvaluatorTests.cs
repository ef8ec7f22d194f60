/*
 * Checks how ExpressionEvaluator.ParseFromGDBValue turns debugger value text into an
 * ExpressionValue picked by the value's format. Integer-like formats give an Integral cut to the
 * type's width, pointers and references give their address, and all other values stay as text.
 */
using VisualGDBExpressions;
using Xunit;
using ValueFormat = TypeNameParser.ValueFormat;

namespace Core.Tests.Expressions
{
    public class ExpressionEvaluatorTests
    {
        /// <summary>
        /// Returns null when the parse gives null and also when it gives any non-Integral value, so
        /// these asserts only pass for Integral results.
        /// </summary>
        static ulong? Integral(string text, ValueFormat format, int defaultSize = 4)
            => (ExpressionEvaluator.ParseFromGDBValue(text, format, defaultSize) as ExpressionValue.Integral)?.Value;

        [Fact]
        public void NumbersAreReadInTheWidthOfTheirType()
        {
            // A 2-byte signed -1 becomes 0xffff, so the value is masked to the format's Size and
            // not kept as a 64-bit -1.
            Assert.Equal(0xffffUL, Integral("-1", new ValueFormat.EvaluationOptions { Size = 2, IsSigned = true }));
            // UnknownType is read here as a 4-byte integer, matching the helper's default size, so
            // -1 gives 0xffffffff.
            Assert.Equal(0xffffffffUL, Integral("-1", new ValueFormat.UnknownType()));
            // The quoted character after the number is ignored, and only 65 is kept.
            Assert.Equal(65UL, Integral("65 'A'", new ValueFormat.CharacterType { Size = 1 }));
            // With no format, a leading zero makes the text octal, so 010 gives 8.
            Assert.Equal(8UL, Integral("010", null));
        }

        [Fact]
        public void PointersAndReferencesGiveTheirAddress()
        {
            var pointer = new ValueFormat.ExpressionParseOptions { Size = 4 };
            var withSymbol = (ExpressionValue.Integral)ExpressionEvaluator.ParseFromGDBValue("0x8000120 <main+4>", pointer, 4);
            Assert.Equal(0x8000120UL, withSymbol.Value);
            // The symbol text after the address is kept as Suffix, including its leading space.
            Assert.Equal(" <main+4>", withSymbol.Suffix);
            // A cast prefix in parentheses is skipped before the address is read.
            Assert.Equal(0x20000000UL, Integral("(int *) 0x20000000", pointer));
            // A reference in the form "@address: value" gives the address 0x1000, not the
            // referenced value 5.
            Assert.Equal(0x1000UL, Integral("@0x1000: 5", new ValueFormat.SimpleReferenceType { Size = 4 }));
        }

        [Fact]
        public void OtherValuesStayAsText()
        {
            Assert.IsType<ExpressionValue.Composite>(ExpressionEvaluator.ParseFromGDBValue("{a = 1, b = 2}", null, 4));
            // A float format keeps even integer-looking text as Custom.
            Assert.IsType<ExpressionValue.Custom>(ExpressionEvaluator.ParseFromGDBValue("1", new ValueFormat.FloatType { Size = 4 }, 4));
            Assert.IsType<ExpressionValue.Custom>(ExpressionEvaluator.ParseFromGDBValue("RED", new ValueFormat.UnknownType(), 4));
            // Null text gives a null value rather than an exception.
            Assert.Null(ExpressionEvaluator.ParseFromGDBValue(null, null, 4));
        }
    }
}
