/*
 * Declares further WPF tool windows for profiling and tracing reports, visual and live watch, the
 * advanced build log, the code explorer and its details pane, tracepoints and trace data. Each
 * class has a fixed Guid and passes FactoryToolWindow a lambda that creates the control, plus an
 * icon and an initial caption. None of them gets Escape handling or the shared
 * AdvancedControlHost, and all use the base's false background flag.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using GalleRio.GUI;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch;

namespace VisualGDB.VSPackage
{
	[System.Runtime.InteropServices.Guid("3CFDC66F-5F6C-4AC2-A2A2-5DEB198419CE")]
	public class ProfilingReportsToolWindow : FactoryToolWindow<ProjectReportsToolControl>
	{
		/// <summary>
		/// The lambda runs only when GetControl(true) first needs a control, not when the window
		/// object is constructed.
		/// </summary>
		public ProfilingReportsToolWindow() : base(() => new ProjectReportsToolControl(),
			ToolWindowIcon.Profiling, "Profiling/Tracing Reports")
		{
		}
	}

	/// <summary>
	/// Visual Watch and Live Watch share an icon; only their control types, captions and Guids
	/// differ.
	/// </summary>
	[System.Runtime.InteropServices.Guid("1FF4C49E-85F1-412F-A92F-C7D4DC5AA051")]
	public class VisualWatchToolWindow : FactoryToolWindow<VisualWatchToolControl>
	{
		public VisualWatchToolWindow() : base(() => new VisualWatchToolControl(),
			ToolWindowIcon.AdvancedWatch, "Visual Watch")
		{
		}
	}

	[System.Runtime.InteropServices.Guid("EC95EC61-26A2-4514-B067-E8509E67ACBA")]
	public class LiveWatchToolWindow : FactoryToolWindow<LiveWatchToolControl>
	{
		public LiveWatchToolWindow() : base(() => new LiveWatchToolControl(),
			ToolWindowIcon.AdvancedWatch, "Live Watch")
		{
		}
	}

	[System.Runtime.InteropServices.Guid("528CA296-3CA6-4D0C-853F-38EB12EA7F13")]
	public class AdvancedBuildLogToolWindow : FactoryToolWindow<AdvancedBuildLogToolControl>
	{
		public AdvancedBuildLogToolWindow() : base(() => new AdvancedBuildLogToolControl(),
			ToolWindowIcon.AdvancedBuild, "VisualKernel Build")
		{
		}
	}
	[System.Runtime.InteropServices.Guid("593C5B40-AFA2-44F9-B0C5-28B57FE43B0E")]
	public class CodeExplorerToolWindow : FactoryToolWindow<CodeExplorerToolControl>
	{
		public CodeExplorerToolWindow() : base(() => new CodeExplorerToolControl(),
			ToolWindowIcon.CodeExplorer, "Code Explorer")
		{
		}
	}
	[System.Runtime.InteropServices.Guid("2A353AB5-6056-40B0-9244-C1FC2AD8424C")]
	public class CodeExplorerDetailsToolWindow : FactoryToolWindow<CodeExplorerDetailsToolControl>
	{
		public CodeExplorerDetailsToolWindow() : base(() => new CodeExplorerDetailsToolControl(),
			ToolWindowIcon.TinyCodeExplorer, "Code Explorer Details")
		{
		}
	}
	/// <summary>
	/// Tracepoints and Trace Data also share an icon and are separate windows through their Guids
	/// and control types.
	/// </summary>
	[System.Runtime.InteropServices.Guid("5BBD18F0-0BEB-4C8A-8C28-09877323D140")]
	public class TracepointListWindow : FactoryToolWindow<TracePointsToolControl>
	{
		public TracepointListWindow() : base(() => new TracePointsToolControl(),
			ToolWindowIcon.Tracepoints, "Tracepoints")
		{
		}
	}
	[System.Runtime.InteropServices.Guid("BD60617D-1D5E-41FA-877C-4D818A355355")]
	public class TraceDataWindow : FactoryToolWindow<TraceDataToolControl>
	{
		public TraceDataWindow() : base(() => new TraceDataToolControl(),
			ToolWindowIcon.Tracepoints, "Trace Data")
		{
		}
	}
}
