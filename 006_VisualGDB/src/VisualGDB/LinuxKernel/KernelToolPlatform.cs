/*
 * Describes one kernel target platform; ELFMachineID and MachineNameRegex select it, while
 * Subdirectory, GNUPrefix and GDBArchitecture determine which gdb runs and how it is configured.
 */
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;

namespace VisualGDB.LinuxKernel
{
    /// <summary>
    /// Kernel target platform description
    /// </summary>
    public class KernelToolPlatform
    {
        public string UserFriendlyName;
        public int ELFMachineID;
        public string GNUPrefix;
        public string Subdirectory;
        public string KernelArchDirectory;
        public int KernelBitness;
        public string MachineNameRegex;
        public string GDBArchitecture;
        public string PTRegsRegisterMapping;

        public override string ToString()
        {
            // Lets lists and combo boxes show the friendly name; returns null when it is unset.
            return UserFriendlyName;
        }
    }
}
