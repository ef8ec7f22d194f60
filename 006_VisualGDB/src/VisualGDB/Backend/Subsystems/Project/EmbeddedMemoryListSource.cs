/*
 * Chooses where the memory list comes from: the device definition or the linker script.
 */
namespace VisualGDB.Backend.Subsystems.Project
{
	public enum EmbeddedMemoryListSource
	{
		DeviceDefinition,
		LinkerScript
	}
}
