/*
 * Extends a coverage reader with the list of traced symbols, a settable period for highlighting
 * recent code, and a SymbolCoverageUpdated event. FireUpdateEvents takes a CoverageUpdateKind.
 */
using ZalmeZa;
using System;
using VisualGDBExtensibility;

namespace VisualGDB.Backend.Embedded.Tracing
{
	interface IEmbeddedCodeCoverageInformationSource : ICoverageReader
	{
		event EventHandler SymbolCoverageUpdated;
		ITracedEmbeddedSymbol[] AllSymbols { get; }
		int RecentCodeHighlightingPeriod { get; set; }
		void FireUpdateEvents(CoverageUpdateKind type);
	}
}
