/*
 * Holds the choices for a new build configuration. It derives the build system type and the
 * validator from either an existing project or a factory, with the existing project checked first.
 */
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF;
using VisualGDB.Wizard.Linux;
using VisualGDB.Wizard;
using Dravidor;

namespace VisualGDB.WPF.Wizards.Common
{
	internal struct NewConfigurationSummary
	{
		public string ConfigurationName;
		public bool IsDebugConfiguration;
		public IBuildSubsystemFactory ExistingProject;
		public IProjectTargetResolver Factory;
		public bool UseMSBuild;

		public ExternalBuildSystemType BuildSystemType
		{
			get
			{
				// The checks run in order, so an ExistingProject of a known kind decides the
				// result. For example, a MakeProject gives Make whatever Factory holds.
				if (ExistingProject is MakeProject)
					return ExternalBuildSystemType.Make;
				if (ExistingProject is ProjectFileContext)
					return ExternalBuildSystemType.QMake;
				if (Factory is MakeProject.InstallGdbServerAction)
					return ExternalBuildSystemType.Make;
				if (Factory is ProjectFileContext.QMakeProjectFactory)
					return ExternalBuildSystemType.QMake;
				return ExternalBuildSystemType.Unknown;
			}
		}

		public IToolchainValidator ProjectHelper
		{
			get
			{
				// The factory's Configuration is used only when no existing project is set. The
				// result is null when neither is set.
				if (ExistingProject != null)
					return ExistingProject.SettingsPage;
				if (Factory != null)
					return Factory.Configuration;
				return null;
			}
		}
	}
}
