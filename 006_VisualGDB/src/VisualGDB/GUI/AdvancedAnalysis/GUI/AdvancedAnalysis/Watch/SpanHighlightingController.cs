using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
    /// <summary>
    /// Provides list of colored spans on the timed watch control.
    /// </summary>
    public class SpanHighlightingController
    {
        /// <summary>
        /// RealTimeSpan highlighted with the given brush and pen
        /// </summary>
        public struct HighlightedSpan
        {
            public readonly RealTimeSpan Span;
            public readonly Brush Brush;
            public readonly Pen Pen;

            /// <summary>
            /// The pen is optional; a null pen means the span is drawn with no outline.
            /// </summary>
            public HighlightedSpan(RealTimeSpan span, Brush brush, Pen pen = null)
            {
                Span = span;
                Brush = brush;
                Pen = pen;
            }
        }

        /// <summary>
        /// Observable so the control can redraw as spans are added or removed; each item is
        /// immutable, so changing a span means replacing it.
        /// </summary>
        public ObservableCollection<HighlightedSpan> Spans { get; } = new ObservableCollection<HighlightedSpan>();
    }
}
