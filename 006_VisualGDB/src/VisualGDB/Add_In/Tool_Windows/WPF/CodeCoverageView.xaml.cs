/*
 * Activation reasons for the Code Coverage window: its one reason is a project being loaded, which
 * is delayed by default and not tied to a debug session.
 */
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows;
using System.Xml.Serialization;
using VelmeNex.WPF.SmartTextEditors;
using VisualGDB.Backend.Subsystems;
using GalleRio.GUI;
using AlviVia;


namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	[ActivationReasonInfo("Code Coverage", ActivationReasonFlags.None)]
	public enum CodeCoverageActivationReason
	{
		[ActivationReasonInfo("Project Loaded", ActivationReasonFlags.DelayedByDefault)]
		ProjectLoaded,
	}
}
