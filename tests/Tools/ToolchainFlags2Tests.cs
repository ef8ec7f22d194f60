/*
 * Checks how BuildFlags joins the sysroot and the extra flags into one command line, using only
 * the kinds the ToolchainVariables mask asks for.
 */
using Xunit;

namespace Core.Tests.Tools
{
    public class ToolchainFlags2Tests
    {
        [Fact]
        public void SysrootAndExtraFlagsGoOnTheCommandLine()
        {
            // The relative sysroot is placed under the given root, its backslashes become forward
            // slashes, and the path is quoted after --sysroot=.
            var flags = new ToolchainFlags2 { SysrootPath = @"arm-linux\sysroot", ExtraFlags = "-mfloat-abi=hard" };
            Assert.Equal("--sysroot=\"$(TOOLCHAIN_ROOT)/arm-linux/sysroot\" -mfloat-abi=hard", flags.BuildFlags(ToolchainVariables.All, "$(TOOLCHAIN_ROOT)"));
        }

        [Fact]
        public void OnlyTheRequestedKindsAreUsedAndNothingGivesNull()
        {
            var flags = new ToolchainFlags2 { SysrootPath = "sysroot", ExtraFlags = "-O2" };
            Assert.Equal("-O2", flags.BuildFlags(ToolchainVariables.includeAddCxxFlags, "/opt/tc"));
            // Only the sysroot is requested and none is set, so nothing is produced and the result
            // is null, not an empty string.
            Assert.Null(new ToolchainFlags2 { ExtraFlags = "-O2" }.BuildFlags(ToolchainVariables.includeSysroot, "/opt/tc"));
        }
    }
}
