/*
 * Plain data holder for an embedded project's choices: toolchain, BSP and MCU identifiers and
 * versions, property dictionaries for the MCU, frameworks and test framework, extra memories and a
 * linker script. No field has an initializer, and no logic here validates or links the fields.
 */
namespace VisualGDB.Backend.Subsystems.Project
{
	public class EmbeddedProfile
	{
		public string ToolchainID;
		public BSPEngine.ToolchainVersion ToolchainVersion;
		public string BspID;
		public string BspVersion;
		public string McuID;
		public string BSPSubdirectory;
		public string MCUDefinitionFile;
		public VisualGDBProjectHelpers.PropertyDictionary MCUProperties;
		public string BSPSourceFolderName;
		public BSPEngine.MCU InPlaceMCU;
		public string MCUMakFile;
		public string[] ReferencedFrameworks;
		public VisualGDBProjectHelpers.PropertyDictionary FrameworkProperties;
		public ExtraMemoryDefinition[] ExtraMemories;
		public string EditableLinkerScriptFile;
		public string TestFrameworkID;
		public VisualGDBProjectHelpers.PropertyDictionary TestFrameworkProperties;
		public ImportedProjectProfile ImportedProject;
		public string[] SyntheticFrameworkFolderNames;
		public string RelativeBSPPath;
		public string ARMClangProcessor;
	}
}
