/*
 * Checks ExtraMemoryDefinition's half-open address range test and how it names sections.
 */
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

namespace Core.Tests.Projects
{
    public class ExtraMemoryDefinitionTests
    {
        [Fact]
        public void ContainsAddressIsHalfOpenAndDoesNotWrapAtTheTop()
        {
            // 0x10000000 + 0x10000 = 0x10010000 is the first address outside the range, so
            // 0x1000FFFF is inside and 0x10010000 is outside.
            var ccm = new ExtraMemoryDefinition { Name = "CCM", Address = 0x10000000, Size = 0x10000 };
            Assert.True(ccm.ContainsAddress(0x1000FFFF));
            Assert.False(ccm.ContainsAddress(0x10010000));
            Assert.False(ccm.ContainsAddress(0x0FFFFFFF));

            // Here Address + Size would wrap 64 bits to 0, yet the top address still counts as
            // inside.
            var top = new ExtraMemoryDefinition { Address = 0xFFFFFFFFFFFF0000, Size = 0x10000 };
            Assert.True(top.ContainsAddress(0xFFFFFFFFFFFFFFFF));
        }

        [Fact]
        public void SectionNameJoinsLowerCaseMemoryNameAndBaseName()
        {
            Assert.Equal(".ccm_text", new ExtraMemoryDefinition { Name = "CCM" }.MakeSectionName(".text"));
        }
    }
}
