/*
 * Activation reasons for the CMake Debugger window: its one reason, a debug session starting,
 * carries no flags, so it is not marked implicit by default.
 */
using System.Xml.Schema;
using GalleRio.GUI;
using System.Windows.Controls;
using System.Windows;
using System.Diagnostics;
using AlviVia;
using System.Windows.Threading;
using Dravidor;
using Process = System.Diagnostics.Process;
using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems;
using MeldeTia.Caching;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	[ActivationReasonInfo("CMake Debugger", ActivationReasonFlags.None)]
	public enum CMakeDebuggerActivationReason
	{
		[DebugSessionStarting(ActivationReasonFlags.None)]
		SessionStarted,
	}
}
