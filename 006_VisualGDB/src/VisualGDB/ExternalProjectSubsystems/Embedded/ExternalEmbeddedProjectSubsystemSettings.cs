/*
 * Holds the settings of an external embedded project: source-control information and an MCU
 * definition file path.
 */
namespace VisualGDB.ExternalProjectSubsystems.Embedded {
	using VisualGDB.Backend.Subsystems;
	using static VisualGDB.VisualGDBSettings;

	public class ExternalEmbeddedProjectSubsystemSettings : ProjectSubsystemSettingsBase, ILinuxSettingsSource {
		public Backend.Subsystems.Build.CMake.SccInformation SourceControl;
		public string MCUDefinitionFile;
	}
}
