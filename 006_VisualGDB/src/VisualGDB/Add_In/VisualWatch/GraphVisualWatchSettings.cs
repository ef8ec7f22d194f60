/*
 * Holds a scalar element type and an element count as plain public fields.
 */
using System;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.Add_In.VisualWatch
{
    public class GraphVisualWatchSettings
    {
        public ScalarVariableType Type;
        public int ElementCount;
    }
}
