using System;
using System.IO;
using GalleRio;
using VisualGDB.Backend.NewToolchainEngine;
using ZalmeZa.Commands;

/// <summary>
/// Sets up the MSBuild configurations that the New Project wizards create: each configuration is
/// bound to the chosen toolchain (its ID, version and MSBuild profile), to the machine that builds
/// it and to the build driver, and debug configurations of devices that need it keep a minimal
/// optimization. The toolchain's MSBuild profile is generated once, before the first configuration.
/// </summary>
public static partial class MSBuildProjectConfigurator
{
	const string GeneralRule = "ConfigurationGeneral";

	/// <summary>
	/// Applies the toolchain and build host to each configuration of a new MSBuild project
	/// (ProjectWizardBase.BuildRequest.Configurator). Wizards derive from it to add settings of
	/// their own after the base ones.
	/// </summary>
	public class ConfigurationHandler
	{
		protected readonly ManagedToolchain Toolchain;
		protected readonly TargetController Target;
		protected readonly RemoteHostSettings Host;
		protected readonly VariableManager Variables;

		/// <summary>True when the toolchain passed its test on the build machine, so its profile can be taken as it is.</summary>
		protected readonly bool ToolchainTested;

		/// <summary>True when the project is built with ninja instead of make.</summary>
		protected readonly bool UseNinja;

		/// <summary>Debug configurations get -Og instead of -O0 (devices whose errata forbid unoptimized code).</summary>
		public bool RequiresMinimalOptimization;

		bool _ProfileReady;

		public ConfigurationHandler(ManagedToolchain toolchain, TargetController target, RemoteHostSettings host, VariableManager variableManager, bool toolchainTested, bool useNinja)
		{
			Toolchain = toolchain;
			Target = target;
			Host = host;
			Variables = variableManager;
			ToolchainTested = toolchainTested;
			UseNinja = useNinja;
		}

		bool IsRemote => RemoteHostSettings.IsValid(Host) && !(Target?.IsLocal ?? true);

		/// <summary>
		/// Makes sure that the toolchain has its MSBuild property files (generated on the first
		/// call; an untested toolchain gets them regenerated).
		/// </summary>
		void EnsureToolchainProfile()
		{
			if (_ProfileReady || Toolchain == null)
				return;
			MSBuildPropsWriter.SaveToolchainProfile(Toolchain, Target, Variables, !ToolchainTested && IsRemote);
			_ProfileReady = true;
		}

		public virtual void ApplyConfiguration(IProjectConfiguration project, IVCConfiguration configuration)
		{
			if (configuration == null)
				throw new ArgumentNullException(nameof(configuration));

			if (Toolchain != null)
			{
				EnsureToolchainProfile();
				configuration.SetCustomPropertyValue(GeneralRule, "ToolchainID", Toolchain.Key.ID);
				configuration.SetCustomPropertyValue(GeneralRule, "ToolchainVersion", Toolchain.Key.Version.ToString());

				if (IsRemote)
				{
					// Remote toolchains keep their profile in the per-user profile cache, one per host.
					string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), MSBuildPropsWriter.GetProfileRelativePath(Host, Toolchain.ComputedToolchain));
					configuration.SetCustomPropertyValue(GeneralRule, "ToolchainProfile", profile);
				}
			}

			if (RemoteHostSettings.IsValid(Host))
				configuration.SetCustomPropertyValue(GeneralRule, "RemoteBuildHost", HostFormatter.GetIdentity(Host).Id);

			configuration.SetCustomPropertyValue(GeneralRule, "MakeDriver", UseNinja ? "ninja" : "make");

			if (RequiresMinimalOptimization && configuration.Name?.StartsWith("Debug", StringComparison.InvariantCultureIgnoreCase) == true)
				configuration.SetCustomPropertyValue("CL", "Optimization", "Og");
		}
	}

	/// <summary>
	/// The handler as the Linux wizard creates it, with nothing added to the base setup.
	/// </summary>
	public class LinuxConfigurationHandler : ConfigurationHandler
	{
		public LinuxConfigurationHandler(ManagedToolchain toolchain, TargetController target, RemoteHostSettings host, VariableManager variableManager, bool toolchainTested, bool useNinja)
			: base(toolchain, target, host, variableManager, toolchainTested, useNinja)
		{
		}
	}
}
