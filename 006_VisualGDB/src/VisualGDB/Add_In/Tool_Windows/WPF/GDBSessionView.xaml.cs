/*
 * Activation reasons for the GDB Session window: a starting session requires a control instance,
 * and displayed operation progress carries no flags. The attributes are written with full
 * namespace names.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using VelmeNex.WPF.SmartTextEditors;
using AlviVia;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	[GalleRio.GUI.ActivationReasonInfo("GDB Session", GalleRio.GUI.ActivationReasonFlags.None)]
	public enum GDBSessionActivationReason
	{
		[GalleRio.GUI.DebugSessionStarting(GalleRio.GUI.ActivationReasonFlags.RequiresControlInstance)]
		SessionStarting,
		[GalleRio.GUI.ActivationReasonInfoAttribute("Operation Progress Displayed", GalleRio.GUI.ActivationReasonFlags.None)]
		ProgressDisplayed,
	}

}
