/*
 * Describes a QEMU virtual machine and turns parts of it into QEMU command-line options.
 * VirtualDisk yields one -drive option. NetworkDevice yields a -device option and has its
 * NetworkBackend add the matching -netdev option, both linked by the same interface name. The
 * user-mode backend appends port-forwarding rules and can compute the address at which the guest
 * reaches the host. Ports that are not numeric are resolved through an optional port allocator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using MeldeTia.Tools;

namespace VisualGDB.Backend.Qemu
{
    public class QemuVMSettings
    {
        public struct KeyValue
        {
            public string Key, Value;
            /// <summary>
            /// An empty value gives a bare key, e.g. "snapshot"; otherwise the result is
            /// "key=value", e.g. "cache=none".
            /// </summary>
            public override string ToString()
            {
                if (string.IsNullOrEmpty(Value))
                    return Key;
                else
                    return Key + "=" + Value;
            }

            public static KeyValue Parse(string str)
            {
                var o = SizeFormatter.Split2(str, '=', str, null);
                return new KeyValue { Key = o.Key, Value = o.Value };
            }
        }
        public class VirtualDisk
        {
            public string ImageFile;
            public bool ReadOnly;
            public bool SupportTrim;
            public string Interface = "virtio";
            public VirtualDiskFlags Flags;
            public KeyValue[] ExtraOptions;

            /// <summary>
            /// Example: ImageFile C:\vm\os.iso with default settings gives -drive
            /// file="C:/vm/os.iso",format=raw,if=virtio. format=raw is added only for .iso files
            /// without an explicit format option. An Interface of "none" or empty omits if=. Extra
            /// options with empty keys are skipped.
            /// </summary>
            public string ComputeCommandLineOption()
            {
                StringBuilder sb = new StringBuilder("-drive file=\"" + ImageFile.Replace('\\', '/') + "\"");
                if(ReadOnly)
                    sb.Append(",readonly=on");
                if(SupportTrim)
                    sb.Append(",discard=unmap");
                if(ImageFile?.EndsWith(".iso", StringComparison.InvariantCultureIgnoreCase) == true && ExtraOptions?.Any(o => o.Key == "format") != true)
                    sb.Append(",format=raw");
                if(!string.IsNullOrEmpty(Interface) && Interface != "none")
                    sb.Append(",if=" + Interface);
                foreach (var v in ExtraOptions.EnsureNotNull())
                    if (!string.IsNullOrEmpty(v.Key))
                        sb.Append("," + v.ToString());
                return sb.ToString();
            }

            public VirtualDisk Clone()
            {
                var v = (VirtualDisk)this.MemberwiseClone();
                // MemberwiseClone would share the array, so it is copied here. Elements are
                // structs, so edits to the clone's options leave the original unchanged.
                v.ExtraOptions = v.ExtraOptions?.ToArray();
                return v;
            }
        }
        public class NetworkDevice
        {
            public string InterfaceName;
            public string Driver;
            public NetworkBackend Backend;

            public void ComputeCommandLine(List<string> options, BSPEngine.ITCPPortAllocator portAllocator)
            {
                // A device missing its name, driver or backend produces no options at all, not a
                // partial pair.
                if (string.IsNullOrEmpty(InterfaceName) || string.IsNullOrEmpty(Driver) || Backend == null)
                    return;
                options.Add("-device " + Driver + ",netdev=" + InterfaceName);
                Backend.ComputeCommandLine(options, InterfaceName, portAllocator);
            }
        }

        public struct PortForwardingRule
        {
            public int GuestPort;
            public string HostPort;
            public string Protocol;
            public bool IsEnabled;

            /// <summary>
            /// A numeric HostPort is used as is. Otherwise the string goes to the allocator, and
            /// with no allocator the port becomes 0. Example: protocol tcp, HostPort "2222",
            /// GuestPort 22 gives "hostfwd=tcp::2222-:22".
            /// </summary>
            public string BuildCommandLineFragment(BSPEngine.ITCPPortAllocator portAllocator)
            {
                if(!int.TryParse(HostPort, out var hostPort))
                    hostPort = portAllocator?.AllocateUnusedTCPPort(HostPort) ?? 0;
                return $"hostfwd={Protocol}::{hostPort}-:{GuestPort}";
            }
        }

        [Flags]
        public enum VirtualDiskFlags
        {
            None = 0,
            IsOSInstallationMedia = 1,
            IsPrimaryDisk = 2,
        }

        public int CPUCount;
        public string RAMSize;
        public string Acceleration;
        public VirtualDisk[] Disks;
        public NetworkDevice PrimaryNetworkDevice;
        public string[] ExtraOptions;
        public const string DefaultInterfaceName = "net0";
        public int PreferredMonitorPort, PreferredGDBPort, PreferredSSHPort;
        public bool EnableUSB;
        public string VideoDriver;

        /// <summary>
        /// Lets XmlSerializer write and read a UserMode instance stored in a field typed as the
        /// abstract NetworkBackend.
        /// </summary>
        [System.Xml.Serialization.XmlInclude(typeof(NetworkBackend.UserMode))]
        public abstract class NetworkBackend
        {
            public KeyValue[] ExtraOptions;
            protected abstract string BackendName { get; }
            protected abstract void DoComputeCommandLine(StringBuilder sb, BSPEngine.ITCPPortAllocator portAllocator);
            public abstract string GetHostIPReference();

            /// <summary>
            /// Writes "-netdev &lt;name&gt;,id=&lt;interface&gt;", then the subclass's options,
            /// then ExtraOptions, all as one list entry.
            /// </summary>
            public void ComputeCommandLine(List<string> options, string interfaceName, BSPEngine.ITCPPortAllocator portAllocator)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("-netdev " + BackendName + ",id=" + interfaceName);
                DoComputeCommandLine(sb, portAllocator);
                foreach (var o in ExtraOptions.EnsureNotNull())
                    sb.Append("," + o.ToString());
                options.Add(sb.ToString());
            }

            public class UserMode : NetworkBackend
            {
                public PortForwardingRule[] PortForwardingRules;
                protected override string BackendName { get { return "user"; } }

                public override string GetHostIPReference()
                {
                    // Uses the "net" extra option if present (key compared case-insensitively),
                    // otherwise 10.0.2.0. A value that fails to parse also falls back to 10.0.2.0.
                    string networkAddr = ExtraOptions?.FirstOrDefault(o => o.Key?.ToLower() == "net").Value ?? "10.0.2.0";
                    if (!IPAddress.TryParse(SizeFormatter.TakeBeforeFirst(networkAddr, '/', networkAddr), out var networkAddress))
                        networkAddress = IPAddress.Parse("10.0.2.0");
                    // The four network-order address bytes become a host-order integer, so the
                    // mask tests below can compare against plain hex prefixes.
                    uint baseIp = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(networkAddress.GetAddressBytes(), 0));
                    uint mask;
                    var maskStr = SizeFormatter.GetRemainder(networkAddr, '/', null)?.TrimStart('/');
                    // An explicit "/bits" suffix sets the mask. Otherwise the mask is guessed from
                    // the address range; the first matching branch wins.
                    if (int.TryParse(maskStr, out int bits))
                        mask = uint.MaxValue << (32 - bits);
                    else if ((baseIp & 0x80000000) == 0)
                        mask = 0xFF000000; //8bit mask for class A
                    else if ((baseIp & 0xFFF00000) == 0xAC100000)
                        mask = 0xFFF00000;   // 172.16.0.0/12
                    else if ((baseIp & 0xC0000000) == 0x80000000)
                        mask = 0xFFFF0000; //16 bit mask for class B
                    else if ((baseIp & 0xFFFF0000) == 0xC0A80000)
                        mask = 0xFFFF0000; //192.168.0/16
                    else if ((baseIp & 0xFFFF0000) == 0xC6120000)
                        mask = 0xFFFE0000; //198.18.0.0/15
                    else if ((baseIp & 0xE0000000) == 0xE0000000)
                        mask = 0xFFFFFF00;
                    else
                        mask = 0xFFFFFFF0;

                    uint hostIP = (baseIp | (0x202 & ~mask));
                    var outAddr = new IPAddress(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)hostIP)));
                    return outAddr.ToString();
                }

                protected override void DoComputeCommandLine(StringBuilder sb, BSPEngine.ITCPPortAllocator portAllocator)
                {
                    // Disabled rules are kept in settings but emit nothing.
                    foreach (var o in PortForwardingRules.EnsureNotNull())
                        if (o.IsEnabled)
                            sb.Append("," + o.BuildCommandLineFragment(portAllocator));
                }
            }
        }
    }
}
