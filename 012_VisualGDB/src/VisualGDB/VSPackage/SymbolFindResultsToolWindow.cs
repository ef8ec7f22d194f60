using AlviVia;
using GalleRio.GUI;

namespace VisualGDB.VSPackage
{
	/// <summary>The tool window that lists the results of a symbol search (references, declarations, calls).</summary>
	[System.Runtime.InteropServices.Guid("6F0C2D8E-31B4-4C9A-9E5B-4C1D2A7B8E30")]
	public class SymbolFindResultsToolWindow : FactoryToolWindow<SymbolFindResultsWPFControl>
	{
		/// <summary>Why the results window is brought up.</summary>
		[ActivationReasonInfo("Symbol Search Results", ActivationReasonFlags.None)]
		public enum ActivationReason
		{
			/// <summary>A search finished and its results are shown.</summary>
			[ActivationReasonInfo("Search Completed", ActivationReasonFlags.None)]
			Default,
		}

		public SymbolFindResultsToolWindow()
			: base(() => new SymbolFindResultsWPFControl(AdvancedControlHost.Instance), ToolWindowIcon.Find, "Symbol Search Results")
		{
		}
	}
}
