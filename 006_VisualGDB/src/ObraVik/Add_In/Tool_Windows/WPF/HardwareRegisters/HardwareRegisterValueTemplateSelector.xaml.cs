/*
 * Picks the display template for a register value cell. Only NodeBase items choose one, through
 * SelectValueTemplate, which receives this selector. Any other item, and any null choice, falls
 * back to Empty.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters;
using static VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters.HardwareRegistersToolControl;

namespace ObraVik.Add_In.Tool_Windows.WPF.HardwareRegisters
{
  public class HardwareRegisterValueTemplateSelector : DataTemplateSelector
  {
    public DataTemplate Regular { get; set; }

    public DataTemplate Checkbox { get; set; }

    public DataTemplate ComboBox { get; set; }

    public DataTemplate Empty { get; set; }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
      var impl = item as HardwareRegistersToolControl.ControllerImpl.NodeBase;
      if (impl == null)
        return Empty;
      // A node that returns null still gets a template instead of none.
      return impl.SelectValueTemplate(this) ?? Empty;
    }

  }
}
