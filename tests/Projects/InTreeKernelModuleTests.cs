/*
 * Checks that a module is named after its .ko file without the extension unless InternalModuleName
 * is set, that one with no path shows as (undefined), and that Compare sorts modules by these
 * names.
 */
using System.Linq;
using VisualGDB.LinuxKernel;
using Xunit;

namespace Core.Tests.Projects
{
    public class InTreeKernelModuleTests
    {
        [Fact]
        public void ModulesAreNamedAfterTheirFileUnlessGivenAName()
        {
            var modules = new[]
            {
                new InTreeKernelModule { PathRelativeToKernel = "drivers/net/e1000.ko" },
                new InTreeKernelModule { PathRelativeToKernel = "fs/ext4/ext4.ko", InternalModuleName = "ext4fs" },
                new InTreeKernelModule(),
            }.ToList();
            modules.Sort(InTreeKernelModule.Compare);
            Assert.Equal(new[] { "(undefined)", "e1000", "ext4fs" }, modules.Select(m => m.ToString()));
        }
    }
}
