/*
 * Activation reasons for the Chronometer window: a debug session starting, implicit by default.
 */
using System.Windows;
using System.Windows.Controls;
using GalleRio.GUI;
using VisualGDB.Backend.Subsystems;
using Dravidor;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	[ActivationReasonInfo("Chronometer", ActivationReasonFlags.None)]
	public enum ChronometerActivationReason
	{
		[DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
		SessionStarted,
	}

}
