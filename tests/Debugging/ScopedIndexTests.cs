using Xunit;
using ZalmeZa.ELFParser.DwarfConstants;

namespace Core.Tests.Debugging
{
    public class ScopedIndexTests
    {
        [Fact]
        public void TypeReferencesKeepLocalAndGlobalIndicesApart()
        {
            // A reference read from debug data is local to its unit; one with the top bit set
            // cannot be, and is invalid.
            var local = ScopedIndex.FromSource(new DebugEntry.AttributeList.AttributeValues.AttributeValue(dwarf_form.DW_FORM_ref4, 0x2a));
            Assert.True(local.IsLocal && local.IsValid);
            Assert.Equal(-1, local.ToIndex());
            Assert.Equal("42 (local)", local.ToString());
            Assert.False(ScopedIndex.FromSource(new DebugEntry.AttributeList.AttributeValues.AttributeValue(dwarf_form.DW_FORM_ref8, 0x80000001)).IsValid);
            // Local index 0 is valid; the invalid value is its own marker.
            Assert.True(ScopedIndex.FromRaw(0).IsValid);
            Assert.Equal("(invalid)", ScopedIndex.Invalid.ToString());

            var global = ScopedIndex.FromInt(7);
            Assert.True(global.IsGlobal);
            Assert.Equal(7, global.ToIndex());
            Assert.Equal("7 (global)", global.ToString());

            // Symbol references use zero as invalid instead.
            Assert.False(new ScopedRef { Raw = 0 }.IsValid);
            Assert.Equal("(invalid)", ScopedRef.Invalid.ToString());
            Assert.Equal(5, new ScopedRef { Raw = 0x80000005 }.ToIndex());
            Assert.Equal("5 (global)", new ScopedRef { Raw = 0x80000005 }.ToString());
            Assert.True(new ScopedRef { Raw = 5 }.IsLocal);
            Assert.Equal(-1, new ScopedRef { Raw = 5 }.ToIndex());
        }
    }
}
