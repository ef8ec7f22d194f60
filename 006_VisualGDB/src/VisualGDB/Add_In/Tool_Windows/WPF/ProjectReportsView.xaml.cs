/*
 * Activation reasons for the Project Reports window. Project loading is split by whether the
 * project has reports, and both cases are delayed by default, while creating a report carries no
 * flags.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDBExtensibility;
using MeldeTia;
using GalleRio.GUI;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	[ActivationReasonInfo("Project Reports", ActivationReasonFlags.None)]
	public enum ProjectReportsActivationReason
	{
		[ActivationReasonInfo("Project Loaded (has no reports)", ActivationReasonFlags.DelayedByDefault)]
		ProjectLoadedWithoutReports,
		[ActivationReasonInfo("Project Loaded (has reports)", ActivationReasonFlags.DelayedByDefault)]
		ProjectLoadedWithReports,
		[ActivationReasonInfo("Report Created", ActivationReasonFlags.None)]
		ReportCreated,
	}
}
