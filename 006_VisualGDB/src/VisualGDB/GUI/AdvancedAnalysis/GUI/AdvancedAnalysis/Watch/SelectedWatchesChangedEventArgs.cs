/*
 * Carries the watch items that form the new selection; the constructor stores the given array
 * without copying it.
 */
using System;
using VisualGDB.Backend.AdvancedAnalysis;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;
using System.Windows.Automation;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
	public class SelectedWatchesChangedEventArgs : EventArgs
	{
		public readonly IAdvancedWatchItem[] Items;

		public SelectedWatchesChangedEventArgs(IAdvancedWatchItem[] advancedWatchItems)
		{
			this.Items = advancedWatchItems;
		}
	}
}
