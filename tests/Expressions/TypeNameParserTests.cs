/*
 * Checks that TypeNameParser maps C type names to value formats whose sizes come from the target's
 * register state. It also checks that names it cannot size become UnknownType or UserDefinedType.
 */
using Xunit;
using VF = TypeNameParser.ValueFormat;

namespace Core.Tests.Expressions
{
    public class TypeNameParserTests
    {
        /// <summary>
        /// The expected sizes below are taken from these field values, not from the machine that
        /// runs the tests.
        /// </summary>
        static readonly DebuggerSession.RegisterState Target = new DebuggerSession.RegisterState
        {
            PointerSize = 4, Hash = 1, Bits = 2, Flags = 2, Offset = 4, Generation = 8, Attribute = 16, Extent = 4, Depth = 8, Count = 12
        };

        [Fact]
        public void TypeNamesGetTheTargetsSizes()
        {
            var parser = new TypeNameParser();

            // A plain "unsigned long" is 8 bytes on this target and is unsigned.
            var ulong1 = Assert.IsType<VF.EvaluationOptions>(parser.Parse("unsigned long", Target));
            Assert.Equal(8, ulong1.Size);
            Assert.False(ulong1.IsSigned);
            Assert.Equal(16, Assert.IsType<VF.EvaluationOptions>(parser.Parse("long long int", Target)).Size);
            Assert.Equal(2, Assert.IsType<VF.EvaluationOptions>(parser.Parse("short", Target)).Size);
            Assert.Equal(12, Assert.IsType<VF.FloatType>(parser.Parse("long double", Target)).Size);

            // A fixed-width name such as uint16_t gives 2 bytes and unsigned.
            var u16 = Assert.IsType<VF.EvaluationOptions>(parser.Parse("uint16_t", Target));
            Assert.Equal(2, u16.Size);
            Assert.False(u16.IsSigned);

            // A char pointer is its own format: it records the char kind and takes the pointer
            // size of 4.
            var text = Assert.IsType<VF.ExpressionParseOptions>(parser.Parse("char *", Target));
            Assert.Equal(VF.CharKind.Char, text.Kind);
            Assert.Equal(4, text.Size);
            Assert.Equal(4, Assert.IsType<VF.SimpleReferenceType>(parser.Parse("int &", Target)).Size);

            // An array type keeps its bracketed length as Dimension and the element's character
            // kind.
            var array = Assert.IsType<VF.ArrayType>(parser.Parse("wchar_t [16]", Target));
            Assert.Equal(16, array.Dimension);
            Assert.Equal(VF.CharKind.WChar, array.ElementKind);
        }

        [Fact]
        public void NamesItCannotSizeAreUnknownOrUserDefined()
        {
            var parser = new TypeNameParser();

            // Null, a run of modifiers that no type matches, and a namespaced name all still
            // produce a format rather than null.
            Assert.IsType<VF.UnknownType>(parser.Parse(null, Target));
            Assert.IsType<VF.UnknownType>(parser.Parse("long long long", Target));
            Assert.IsType<VF.UserDefinedType>(parser.Parse("std::string", Target));
        }
    }
}
