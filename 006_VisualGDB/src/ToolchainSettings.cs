/// <summary>
/// The toolchain-specific part of a toolchain subsystem's settings
/// (ToolchainSubsystemSettings.ProjectInfo). It is saved with the settings; no reader takes
/// anything from it yet.
/// </summary>
public class ToolchainSettings
{
}
