/*
 * The full set of tracepoints, with a change event, a root folder and customization records. Name
 * overrides are set here and read through the inherited renamer.
 */
using System;
using System.Collections.Generic;
using VisualGDB.GUI.AdvancedAnalysis.RealTimeWatch.Backend;
using VisualGDBExtensibility;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface ITracepointCollection: ITracepointRenamer
	{
		ITracepointInfo2[] AllTracepoints { get; }
		event EventHandler TracepointsChanged;
		BreakpointSynchronizer RootTracepointFolder { get; }
		IEnumerable<TraceViewingPreferences.TracepointCustomizationRecord> AllCustomizationRecords { get; }
		void SetTracepointNameOverride(ITracepointInfo2 tracepoint, string value);
	}
}
