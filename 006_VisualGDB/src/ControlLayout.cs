using System.Windows.Forms;

/// <summary>
/// Layout fixes that dialogs apply to their controls after InitializeComponent.
/// </summary>
public static class ControlLayout
{
	/// <summary>Puts the product's name in place of the {ProductName} placeholder of the control's text.</summary>
	public static void Pluralize(Control control)
	{
		control.Text = control.Text.Replace("{ProductName}", VisualGDBVersion.Constants.ProductName);
	}
}
