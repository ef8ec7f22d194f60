using System;
using System.Collections.Generic;
using static VisualGDB.Backend.DownloadablePackageCatalog;

namespace VisualGDB.Backend.ProjectLoadChecks
{
	/// <summary>
	/// Repairs that the project load checks offer when something the project needs (a toolchain,
	/// a test framework...) is missing.
	/// </summary>
	internal static class ToolchainRepairSource
	{
		/// <summary>
		/// Offers to download and install a missing package from the package catalog; once it is
		/// installed the project's environment is set up again.
		/// </summary>
		public class PackageInstallRepair : IRepairable
		{
			readonly PackageSummary _Package;
			readonly ProjectRepairPrompt _Prompt;

			public PackageInstallRepair(ProjectRepairPromptIcon icon, PackageSummary package)
			{
				_Package = package ?? throw new ArgumentNullException(nameof(package));
				_Prompt = new ProjectRepairPrompt.Alternative(icon, $"The '{package.PackageDescription ?? package.PackageID}' package required by this project is missing", "Install", "Ignore");
			}

			public string Title => "Missing " + (_Package.PackageDescription ?? _Package.PackageID);

			public ProjectRepairPrompt Prompt => _Prompt;

			public void Repair(IDebugSessionCommands context, object property)
			{
				// A declined prompt leaves the project as it is; no answer at all means install.
				if (property is PromptAnswer choice && !choice.IsChosen)
					return;

				var job = _Package.ToInstallationJob(HostHelpers.BspManager) ?? throw new Exception("Don't know how to install " + _Package.PackageID);
				var installed = PackageDownloader.InstallPackages(new List<PackageDownloader.DownloadEntry> { job }, true);
				if (installed.Count == 0)
					throw new OperationCanceledException();
				context.Stop(RepairOutcome.EnvironmentSetup);
			}
		}
	}
}
