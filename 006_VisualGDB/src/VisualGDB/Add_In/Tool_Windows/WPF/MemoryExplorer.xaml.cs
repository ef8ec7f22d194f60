/*
 * Activation reasons for the Memory Explorer window: only a project being loaded, which is delayed
 * by default.
 */
using GalleRio.GUI;
#region Using directives

using System;
using System.Windows;
using System.Windows.Controls;



using System.Xml.Serialization;
using VelmeNex.WPF.SmartTextEditors;
using AlviVia;

#endregion

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	[ActivationReasonInfo("Memory Explorer", ActivationReasonFlags.None)]
	public enum MemoryExplorerActivationReason
	{
		[ActivationReasonInfo("Project Loaded", ActivationReasonFlags.DelayedByDefault)]
		ProjectLoaded,
	}
}
