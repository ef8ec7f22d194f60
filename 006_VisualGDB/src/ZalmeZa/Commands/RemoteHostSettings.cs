/*
 * Describes a target host by host name, transport kind and user name, and turns that into display
 * text, a URL qualifier and equality checks. The static helpers accept null and treat it as the
 * local computer or as an empty settings object. BuiltinShortcut entries name a machine with a
 * MachineShortcutNames constant instead of a real host. UserVisibleSuffix is excluded from XML,
 * from Equals and from the hash, and only appears in SSH display text.
 */
namespace ZalmeZa.Commands {
    public class RemoteHostSettings {
        public string HostName;
        public TransportType Transport;
        public string UserName;
        [System.Xml.Serialization.XmlIgnore]
        public string UserVisibleSuffix;
        /// <summary>
        /// Returns a new instance on each read, so changing one does not affect later reads.
        /// </summary>
        public static RemoteHostSettings BuildMachineShortcut {
            get {
                return new RemoteHostSettings { Transport = TransportType.BuiltinShortcut, HostName = MachineShortcutNames.BuildMachineName };
            }
        }
        /// <summary>
        /// Example: UserName dev and HostName box give dev@box. A null or empty UserName gives just
        /// box.
        /// </summary>
        public string ShortName {
            get {
                if (string.IsNullOrEmpty(UserName)) {
                    return HostName;
                }
                return UserName + "@" + HostName;
            }
        }
        public static RemoteHostSettings DeploymentMachineShortcut {
            get {
                return new RemoteHostSettings { Transport = TransportType.BuiltinShortcut, HostName = MachineShortcutNames.DeploymentMachineName };
            }
        }
        /// <summary>
        /// Local settings (Transport None) count as invalid, which makes IsValid false and
        /// CustomActionWithSingleHost.IsRemote false.
        /// </summary>
        public bool Valid {
            get {
                return !string.IsNullOrEmpty(HostName) && Transport != TransportType.None;
            }
        }
        public string UserFriendlyHostName {
            get {
                if (Transport == TransportType.LinuxSubsystem) {
                    return "Linux Subsystem";
                }
                // A BuiltinShortcut with any other host name falls through to return HostName.
                if (Transport == TransportType.BuiltinShortcut) {
                    if (HostName == MachineShortcutNames.BuildMachineName) {
                        return "build machine";
                    }
                    // Both the current and the legacy constant map to the deployment machine.
                    if (HostName == MachineShortcutNames.DeploymentMachineName || HostName == MachineShortcutNames.LegacyDeploymentMachineName) {
                        return "deployment machine";
                    }
                }
                if (Transport == TransportType.Vagrant) {
                    return "Vagrant box";
                }
                return HostName;
            }
        }
        public bool UsesVariables {
            get {
                // True when UserName or HostName contains a dollar sign; a null field counts as
                // not containing one.
                if (!(UserName?.Contains("$") ?? false)) {
                    return HostName?.Contains("$") ?? false;
                }
                return true;
            }
        }
        /// <summary>
        /// Looks only at HostName, so an entry with transport None but a host name still returns
        /// that name.
        /// </summary>
        public static string GetUserFriendlyComputerName(RemoteHostSettings settings = null) {
            if (settings == null || string.IsNullOrEmpty(settings.HostName)) {
                return "local computer";
            }
            return settings.HostName;
        }
        public static bool ExtractHostName(RemoteHostSettings settings, out string hostName) {
            if (settings == null || string.IsNullOrEmpty(settings.HostName)) {
                hostName = null;
                return false;
            }
            hostName = settings.HostName;
            return true;
        }
        public static bool IsValid(RemoteHostSettings remoteHostSettings) {
            return remoteHostSettings != null && remoteHostSettings.Valid;
        }
        /// <summary>
        /// A null side is replaced by an empty instance. So null equals null, and it also equals
        /// any settings with null HostName and UserName and Transport at the enum's default value.
        /// </summary>
        public static bool AreEqual(RemoteHostSettings left, RemoteHostSettings right) {
            if (left == null) {
                left = new RemoteHostSettings();
            }
            if (right == null) {
                right = new RemoteHostSettings();
            }
            return left.Equals(right);
        }
        public RemoteHostSettings Clone() {
            return new RemoteHostSettings { HostName = HostName, Transport = Transport, UserName = UserName, UserVisibleSuffix = UserVisibleSuffix };
        }
        public string GetURLQualifier(string productPrefix) {
            if (Transport == TransportType.LinuxSubsystem) {
                return productPrefix + "-lxss://";
            }
            if (Transport == TransportType.Vagrant) {
                return productPrefix + "-vagrant://" + UserName + "@" + HostName;
            }
            if (Transport == TransportType.SSH) {
                return productPrefix + "-ssh://" + UserName + "@" + HostName;
            }
            if (Transport == TransportType.ManagedVM) {
                return productPrefix + "-vm-" + UserName + "://" + HostName;
            }
            throw new System.Exception(string.Format("Cannot derive a URL qualifier for remote host settings: {0}", this));
        }
        /// <summary>
        /// Only the SSH case appends UserVisibleSuffix. A BuiltinShortcut with an unknown name
        /// breaks out to (unspecified).
        /// </summary>
        public override string ToString() {
            switch (Transport) {
                case TransportType.SSH:
                    return string.Format("{0}@{1} (SSH)", UserName, HostName) + UserVisibleSuffix;
                case TransportType.Alias:
                    return HostName + " (alias)";
                case TransportType.Vagrant:
                    return HostName + " (vagrant)";
                case TransportType.BuiltinShortcut:
                    if (HostName == MachineShortcutNames.BuildMachineName) {
                        return "build machine";
                    }
                    if (HostName == MachineShortcutNames.DeploymentMachineName || HostName == MachineShortcutNames.LegacyDeploymentMachineName) {
                        return "deployment machine";
                    }
                    break;
                case TransportType.None:
                    return "local machine";
                case TransportType.LinuxSubsystem:
                    return "(Windows 10 Linux subsystem)";
                case TransportType.CustomTarget:
                    return UserName + " (custom target)";
                case TransportType.ManagedVM:
                    return HostName + " (" + UserName + " VM)";
            }
            return "(unspecified)";
        }
        /// <summary>
        /// HostName and UserName are compared with ordinal, case-sensitive string equality, along
        /// with Transport.
        /// </summary>
        public override bool Equals(object obj) {
            RemoteHostSettings other = obj as RemoteHostSettings;
            if (other == null) {
                return false;
            }
            if (HostName != other.HostName) {
                return false;
            }
            if (Transport != other.Transport) {
                return false;
            }
            if (UserName != other.UserName) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Hashes only HostName, which Equals also requires to match. A null HostName hashes like
        /// an empty string.
        /// </summary>
        public override int GetHashCode() {
            if (HostName == null) {
                return "".GetHashCode();
            }
            return HostName.GetHashCode();
        }
    }
}
