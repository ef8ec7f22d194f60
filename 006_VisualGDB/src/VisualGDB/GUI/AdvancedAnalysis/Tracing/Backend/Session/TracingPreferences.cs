/*
 * Keeps tracing session preferences as plain public fields on top of the inherited viewing
 * preferences: pinned items with trace modes, groups of them, view ID/value pairs, favorite
 * tracepoint locations and data view state.
 */
using VisualGDB.Utils.CallWrappers;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public class TracingPreferences : TraceViewingPreferences
    {
        /// <summary>
        /// These arrays have no initializer, so each stays null until assigned.
        /// </summary>
        public StickyItemRecord[] StickyItems;
        public StickyItemGroup[] StickyGroups;
        public StickyViewRecord[] StickyViews;
        public FavoriteTracepoint[] FavoriteTracepoints;
        public TraceDataViewState DataViewState;

        public struct StickyItemRecord
        {
            public string ID;
            public VariableTraceMode Mode;
        }

        public struct StickyItemGroup
        {
            public string ID;
            /// <summary>
            /// A group holds its own item records, separate from StickyItems; nothing in this class
            /// links or deduplicates the two.
            /// </summary>
            public StickyItemRecord[] Items;
        }

        public struct StickyViewRecord
        {
            public string ID;
            public string Value;
        }

        public struct FavoriteTracepoint
        {
            public PersistentTracepointLocation Location;
        }
    }
}
