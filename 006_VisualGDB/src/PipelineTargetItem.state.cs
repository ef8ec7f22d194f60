using VisualGDB.Backend.Subsystems.Build.CMake;
using CMakeTarget = CMakeServerClient.Message.Reply.CodeModel.Target;

/// <summary>
/// The state of a CMake target node: the CMake target types it tells apart, the target it shows
/// and its type, and the per-target settings each properties-window object edits until it is
/// committed.
/// </summary>
partial class PipelineTargetItem : IItemExpandable
{
	/// <summary>The target types CMake reports (the "type" of a target in its model).</summary>
	public const string EXECUTABLE = "EXECUTABLE";
	public const string SHARED_LIBRARY = "SHARED_LIBRARY";
	public const string STATIC_LIBRARY = "STATIC_LIBRARY";

	/// <summary>
	/// The type of an ESP-IDF component's target: each component builds as a static library, while
	/// the project's own target is the executable.
	/// </summary>
	public const string ComponentTargetType = STATIC_LIBRARY;

	/// <summary>The target last accepted by TrySetTarget (or given to the constructor).</summary>
	CMakeTarget target;

	/// <summary>The CMake type the node was made for; a target of another type is not taken over.</summary>
	string targetType;

	/// <summary>The tree keeps a target node when TrySetTarget takes the new target over.</summary>
	public override bool MatchesSource(object source) => TrySetTarget(source);

	/// <summary>The properties window shows the target's property pages.</summary>
	public override BrowseObjectBase Validate() => GetPropertyPagesObject();

	public partial class BrowseObject
	{
		readonly PipelineTargetItem _Item;
	}

	public partial class DebugOnlyBrowseObject
	{
		readonly PipelineTargetItem _Item;
	}

	public partial class TargetDebugSettingsObject
	{
		readonly PipelineTargetItem _Target;
		CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings.DebugSettings _Settings;
		readonly CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings.DebugSettings _InitialSettings;
	}

	public partial class TargetHeaderSettingsObject
	{
		readonly PipelineTargetItem _Target;
		CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings _Settings;
	}

	public partial class TargetAdvancedSettingsObject
	{
		readonly PipelineTargetItem _Target;
		CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings _Settings;
	}

	public partial class TargetDeploymentSettingsObject
	{
		readonly PipelineTargetItem _Target;
		CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings.DeploymentSettings _Settings;
		readonly CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings.DeploymentSettings _InitialSettings;
	}

	protected partial class TargetCommandHandler
	{
		readonly PipelineTargetItem owner;
	}
}
