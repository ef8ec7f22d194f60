/*
 * Checks that GetPackageName(true) gives DefaultPackageName, while false gives
 * AlternativeRPMPackageName when one is set and the default otherwise.
 */
using VisualGDB.Linux_Packages;
using Xunit;

namespace Core.Tests.Projects
{
    public class LinuxPackageTests
    {
        [Fact]
        public void RpmSystemsUseTheAlternativeNameWhenThereIsOne()
        {
            var gdb = new LinuxPackage { DefaultPackageName = "gdbserver", AlternativeRPMPackageName = "gdb-gdbserver" };
            Assert.Equal("gdbserver", gdb.GetPackageName(true));
            Assert.Equal("gdb-gdbserver", gdb.GetPackageName(false));
            Assert.Equal("make", new LinuxPackage { DefaultPackageName = "make" }.GetPackageName(false));
        }
    }
}
