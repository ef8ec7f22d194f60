/*
 * Activation reasons for the Profiler window: there is one, a debug session starting, which is
 * implicit by default.
 */
using System.Windows;
using System.Windows.Controls;
using AlviVia;
using Dravidor;
using System.Windows.Threading;
using GalleRio.GUI;
using MeldeTia;

namespace VisualGDB.Add_In.Tool_Windows
{
	[ActivationReasonInfo("Profiler", ActivationReasonFlags.None)]
	public enum ProfilerActivationReason
	{
		[DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
		SessionStarted
	}
}
