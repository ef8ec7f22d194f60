using System.Collections.Generic;
using VisualGDB.Backend.Subsystems.Build.CMake;

/// <summary>
/// The state of a CMake target node and of the objects it shows in the properties window: the
/// CMake target types it tells apart, whether the target failed to load, and the per-target
/// settings each settings object edits until it is committed.
/// </summary>
internal partial class CMakeTargetItem
{
	/// <summary>The target types CMake reports (the "type" of a target in its model).</summary>
	public const string TypeApplication = "EXECUTABLE";
	public const string TypeSharedLibrary = "SHARED_LIBRARY";
	public const string TypeStaticLibrary = "STATIC_LIBRARY";
	public const string TypeObjectLibrary = "OBJECT_LIBRARY";

	/// <summary>The CMake type of the target (one of the Type* values, or another type CMake reports).</summary>
	public string Type { get; private set; }

	/// <summary>Set once the target reported a load error; the node then keeps its error state until it is made again.</summary>
	bool _LoadUnable;

	public partial class BrowseObject
	{
		readonly CMakeTargetItem _Item;
		readonly CMakeStatement.CMakeCommandInfo _LocationInfo;
	}

	public partial class DebugOnlyBrowseObject
	{
		readonly CMakeTargetItem _Item;
	}

	private partial class SourceFlagResolver
	{
		readonly Dictionary<ProjectModel.TargetSources.CompileGroupNode, AccessFlags4> _FlagsByGroup;
		readonly IToolchainDescriptor _TestFramework;
	}

	public partial class TargetDebugSettingsObject
	{
		readonly CMakeTargetItem _Target;
		CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings.DebugSettings _Settings;
		readonly CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings.DebugSettings _InitialSettings;
	}

	public partial class TargetHeaderSettingsObject
	{
		readonly CMakeTargetItem _Target;
		CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings _Settings;
	}

	public partial class TargetAdvancedSettingsObject
	{
		readonly CMakeTargetItem _Target;
		CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings _Settings;

		[PropertyDisplay("Additional Internal Variables", "Specifies additional variables (NAME=VALUE, separated by ';') that will be defined when this target is built.")]
		public ItemReference AdditionalVariables { get; private set; }

		private partial class VariablesPropertyImpl
		{
			/// <summary>The suggestion that opens the list editor instead of being stored.</summary>
			const string EditLinkText = "<Edit...>";

			readonly TargetAdvancedSettingsObject _Object;
		}
	}

	public partial class TargetDeploymentSettingsObject
	{
		readonly CMakeTargetItem _Target;
		CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings.DeploymentSettings _Settings;
		readonly CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings.DeploymentSettings _InitialSettings;
	}

	protected partial class TargetCommands
	{
		readonly CMakeTargetItem _Item;
	}
}
