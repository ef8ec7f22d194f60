/*
 * Declares why the SSH Console tool window may be activated: its single reason, a debug session
 * starting, is implicit by default.
 */
using System;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Renci.SshNet;
using Dravidor;
using MeldeTia;
using GalleRio.GUI;
using AlviVia;
using Timer = System.Timers.Timer;


namespace VisualGDB.Add_In
{
	[ActivationReasonInfo("SSH Console", ActivationReasonFlags.None)]
	public enum SSHConsoleActivationReason
	{
		[DebugSessionStarting(ActivationReasonFlags.ImplicitByDefault)]
		SessionStarting,
	}
}
