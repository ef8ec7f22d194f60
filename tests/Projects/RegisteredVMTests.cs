/*
 * Checks RegisteredVM's display name and its equality. EffectiveName uses Name when set, otherwise
 * VMFile's file name without its extension, otherwise "VM". Equals and GetHashCode take both Name
 * and VMFile into account.
 */
using VirtualMachineController;
using Xunit;

namespace Core.Tests.Projects
{
    public class RegisteredVMTests
    {
        [Fact]
        public void VirtualMachinesFallBackToTheirFileNameAndCompareByBothFields()
        {
            Assert.Equal("build-vm", new RegisteredVM { VMFile = "/vms/build-vm.vmx" }.EffectiveName);
            Assert.Equal("VM", new RegisteredVM().EffectiveName);
            Assert.Equal("named", new RegisteredVM { Name = "named", VMFile = "/vms/x.vmx" }.EffectiveName);

            var a = new RegisteredVM { Name = "x", VMFile = "/vms/x.vmx" };
            var b = new RegisteredVM { Name = "x", VMFile = "/vms/x.vmx" };
            Assert.True(a.Equals(b));
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            // The same Name with no VMFile is not equal, so the file path takes part in equality.
            Assert.False(a.Equals(new RegisteredVM { Name = "x" }));
        }
    }
}
