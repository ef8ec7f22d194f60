/*
 * Checks that ParseBSPVariable turns CMake-style references into BSP ones: BSP_ROOT and BSP_MCU
 * become SYS variables, a double underscore in a configuration name becomes a colon, and
 * $ENV{TOOLCHAIN_ROOT} becomes $(ToolchainDir).
 */
using Xunit;

namespace Core.Tests.BSPEngine
{
    public class ParseBspVariableTests
    {
        [Fact]
        public void CMakePlaceholdersBecomeBspOnes()
        {
            Assert.Equal("$$SYS:BSP_ROOT$$/ld/$$SYS:MCU_ID$$.ld", ConfigValueParser.ParseBSPVariable("${BSP_ROOT}/ld/${BSP_MCU}.ld"));
            Assert.Equal("$$com.x:opt$$", ConfigValueParser.ParseBSPVariable("${BSP_CONFIGURATION_com.x__opt}"));
            Assert.Equal("$(ToolchainDir)/lib", ConfigValueParser.ParseBSPVariable("$ENV{TOOLCHAIN_ROOT}/lib"));
        }
    }
}
