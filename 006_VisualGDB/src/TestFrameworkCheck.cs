/*
 * Registers an install repair for the project's test framework package when a framework ID is set
 * and the project toolchain is null. The ID comes from common project settings, falling back to
 * the embedded subsystem profile.
 */
using System;
using MeldeTia.Tools;
using static VisualGDB.Backend.DownloadablePackageCatalog;
using VisualGDB.Backend.ProjectLoadChecks;

internal class TestFrameworkCheck : IPathMapper2
{
	public JobState MapPath(IComponentHost context)
	{
		if (!HostHelpers.AppServices.AppSettings.Common.ProjectLoadChecks.CheckTestFrameworks)
		{
			return JobState.Completed;
		}

		string testFrameworkID = ((ProjectInfo2) context.Project)?.CommonSettings?.TestFrameworkID ?? context.Project?.GetBackendAs<EmbeddedProjectSubsystem>()?.Profile?.TestFrameworkID;

		if (string.IsNullOrEmpty(testFrameworkID))
		{
			//No testing
			return JobState.None;
		}

		if (context.Project.Toolchain == null)
		{
			TFPSummary summary = context.CCHost.FindProgramPackage<TFPSummary>(testFrameworkID, null);
			if (summary == null)
			{
				// A framework with no matching package aborts the check with an exception instead
				// of registering a repair.
				throw new Exception("Don't know how to install " + testFrameworkID);
			}

			var info = new TestFrameworkInstall { TestFrameworkId = testFrameworkID };

			context.Initialize(info, ErrorCode2.Value4,
				new ToolchainRepairSource.PackageInstallRepair(
					ProjectRepairPromptIcon.Test,
					summary
				),
				ToggleState3.Off
			);
		}

		return JobState.None;
	}

	private struct TestFrameworkInstall
	{
		public string TestFrameworkId;
	}
}
