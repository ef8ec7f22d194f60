/*
 * Activation reasons for the Raw Terminal window: a debug session starting, implicit by default,
 * and an automatic reconnect after FLASH programming, which carries no flags.
 */
using System.IO.Ports;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Dravidor;
using GalleRio.GUI;
using AlviVia;
using GalleRio;
using MeldeTia.ANSI;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	[ActivationReasonInfo("Raw Terminal", ActivationReasonFlags.None)]
	public enum RawTerminalActivationReason
	{
		[DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
		SessionStarting,
		[ActivationReasonInfo("Reconnect after FLASH programming", ActivationReasonFlags.None)]
		AutoReconnect
	}
}
