/*
 * Activation reasons for the Code Explorer: a project being loaded, which is implicit by default.
 */
using GalleRio.GUI;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	[ActivationReasonInfo("Code Explorer", ActivationReasonFlags.None)]
	public enum CodeExplorerActivationReason
	{
		[ActivationReasonInfo("Project Loaded", ActivationReasonFlags.ImplicitByDefault)]
		ProjectLoaded,
	}
}
