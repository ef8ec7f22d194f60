/*
 * Activation reasons for the Hardware Registers window: a debug session starting, implicit by
 * default.
 */
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.SmartTextEditors;
using GalleRio.GUI;
using AlviVia;


namespace VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters
{
	[ActivationReasonInfo("Hardware Registers", ActivationReasonFlags.None)]
	public enum HardwareRegistersActivationReason
	{
		[DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
		SessionStarting,
	}
}
