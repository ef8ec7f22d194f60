/*
 * Describes one column of the advanced watch list and converts it into a WPF GridViewColumn.
 * ToGridViewColumn builds a cell template whose only element is an AdvancedWatchCell. That cell
 * gets the row item, this column, the owning control and the control's "CellTemplateSelector"
 * resource. The returned column keeps a link back to this definition.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using VelmeNex.WPF.AttachedProperties;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
public class AdvancedWatchColumn
{
    /// <summary>
    /// NaN is the unset default for both; a GridViewColumn whose Width is NaN sizes itself to its
    /// content.
    /// </summary>
    public double AutoResizeWeight { get; set; } = double.NaN;
    public double Width { get; set; } = double.NaN;
    public object Header { get; set; }
    public FrameworkElement Overlay { get; set; }
    public Thickness CellMargin { get; set; }
    public DataTemplate CellTemplate { get; set; }
    public DataTemplateSelector CellTemplateSelector { get; set; }
    public virtual GridViewColumn ToGridViewColumn(AdvancedWatchListControl control)
    {
        FrameworkElementFactory FEF = new FrameworkElementFactory(typeof(AdvancedWatchCell));
        // A path-less Binding hands the row's data item itself to RowProperty.
        FEF.SetBinding(AdvancedWatchCell.RowProperty, new Binding());
        // The RelativeSource Self binding makes the displayed content follow the cell's own
        // Reference property.
        FEF.SetBinding(ContentControl.ContentProperty, new Binding("Reference") {RelativeSource = new RelativeSource() {Mode = RelativeSourceMode.Self}});
        FEF.SetValue(AdvancedWatchCell.ColumnProperty, this);
        FEF.SetValue(ContentControl.ContentTemplateSelectorProperty, control.Resources["CellTemplateSelector"]);
        FEF.SetValue(AdvancedWatchCell.WatchControlProperty, control.SelfReference);
        FEF.SetValue(FrameworkElement.MarginProperty, CellMargin);
        GridViewColumn column = new GridViewColumnImpl(this)
        {
            Header = Header,
            Width = Width,
        };

        column.CellTemplate = new DataTemplate() {VisualTree = FEF};
        ListViewColumnResizer.SetAutoSizedColumnWeight(column, AutoResizeWeight);
        return column;
    }

    public virtual void OnCellLoaded(AdvancedWatchListControl control, AdvancedWatchNode row, AdvancedWatchCell cell)
    {
    }
}

public class WatchNameColumn : AdvancedWatchColumn
{
    public WatchNameColumn()
    {
        Header = "Name";
        Width = 200;
    }
}
}
