/*
 * Registers the ESP-IDF external project subsystem under SubsystemId. It reports
 * ESPIDFProjectSubsystemSettings as its settings type and creates an EspIdfProjectSubsystem
 * session for each project and deployment stage. It supplies one ESPIDFEngineExtension as the path
 * mapper, and IsApplicableTo accepts only CMake-built projects whose ESP-IDF checkout has the
 * ESPIDF SDK type.
 */
using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

class ESPIDFProjectSubsystem2 : IBackendFactory, IValueConverter2, IProjectSettingsProvider, IProjectValidator
{
	public const string SubsystemId = "com.visualgdb.project.external.esp-idf";

	public string Name => SubsystemId;

	public System.Type[] SupportedTypes
	{
		get
		{
			return new[] { typeof(ESPIDFProjectSubsystemSettings) };
		}
	}

	public System.Type TargetType
	{
		get
		{
			return null;
		}
	}

	/// <summary>
	/// Ignores oldData and returns fresh default settings on every call.
	/// </summary>
	public object Convert(object oldData)
	{
		return new ESPIDFProjectSubsystemSettings();
	}

	public IRemoteSession CreateSession(ProjectInfo2 info, DeploymentStage stage)
	{
		return new EspIdfProjectSubsystem(info, stage);
	}

	public IPathMapper2[] GetSettings(VisualGDBProjectSettings2 settings)
	{
		return new IPathMapper2[] { new ESPIDFEngineExtension() };
	}

	public bool CanHandleRemoteBuilds(object obj)
	{
		return false;
	}

	public bool IsApplicableTo(VisualGDBProjectSettings2 settings)
	{
		if(settings.Build is CMakeBuildSubsystemSettings cmake)
		{
			// A null anywhere in this chain makes the comparison false, so the method falls
			// through to false.
			if (cmake.ProjectModeSettings?.ESPIDFExtension?.IDFCheckout?.Type == VisualGDB.WPF.Embedded.IDFCheckoutDatabase.SDKType.ESPIDF)
				return true;
		}
		return false;
	}
}
