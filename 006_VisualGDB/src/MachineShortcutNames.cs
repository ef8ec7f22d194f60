/// <summary>
/// Constant host names that RemoteHostSettings matches for BuiltinShortcut transport entries.
/// </summary>
public class MachineShortcutNames {
    public const string BuildMachineName = "BuildMachine";
    public const string DeploymentMachineName = "DeploymentMachine";
    public const string LegacyDeploymentMachineName = "DeploymnentMachine";
}
