using System;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDBExpressions;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch
{
    /// <summary>
    /// Settings of a graph visual watch.
    /// </summary>
    public class GraphVisualWatchSettings : VisualExpressionSettingsBase
    {
        /// <summary>
        /// Type of the scalar variable
        /// </summary>
        public VisualGDBExtensibility.LiveWatch.ScalarVariableType Type;

        /// <summary>
        /// Number of elements (if known)
        /// </summary>
        public int ElementCount;

        /// <summary>
        /// Explicitly set fields
        /// </summary>
        public GraphVisualWatchSettingsFields ExplicitFields;

        /// <summary>
        /// Returns true if all specified fields are explicitly set.
        /// </summary>
        /// <param name="fields"></param>
        /// <returns></returns>
        public bool HasAllFields(GraphVisualWatchSettingsFields fields)
        {
            // True only when every bit in fields is set; passing no flags always returns true.
            return (ExplicitFields & fields) == fields;
        }

        public override string ToString()
        {
            // A zero or negative count means the number of points is unknown, so no count is
            // shown.
            if (ElementCount <= 0)
                return "graph";
            else
                return string.Format("graph ({0} points)", ElementCount);
        }
    }
}
