/*
 * A GridViewColumn that holds the AdvancedWatchColumn it was built from, linking WPF columns back
 * to their definitions.
 */
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
public class GridViewColumnImpl : GridViewColumn
{
    public readonly AdvancedWatchColumn OriginalColumn;
    public GridViewColumnImpl(AdvancedWatchColumn column)
    {
        OriginalColumn = column;
    }
}
}
