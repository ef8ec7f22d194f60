using BSPEngine;

namespace VisualGDB.Backend.Subsystems.Build
{
	/// <summary>
	/// The build step of an embedded make project: the make build step that also knows the
	/// project's BSP configuration (the MCU and frameworks), which is the build context it asks
	/// for compiler specs when the caller gives none. Its pending state is a DeviceInfo.
	/// </summary>
	internal class EmbeddedBuildSettingsEditor : MakeBuildSubsystem2
	{
		readonly EmbeddedBuildSubsystem _BuildSubsystem;
		readonly ConfigurationRefresher _Configuration;

		public EmbeddedBuildSettingsEditor(ProjectContext4 context, EmbeddedBuildSubsystem buildSubsystem, EmbeddedBuildSubsystemSettings settings, ConfigurationRefresher configuration, DeviceInfo state)
			: base(context, buildSubsystem, settings, state)
		{
			_BuildSubsystem = buildSubsystem;
			_Configuration = configuration;
		}

		public override RawGCCSpecs GetRawGccSpecs(IBuildContext2 context)
		{
			return base.GetRawGccSpecs(context ?? _Configuration);
		}

		public override object GetState()
		{
			return new DeviceInfo();
		}
	}
}
