using System.Windows.Forms;

/// <summary>
/// Layout fixes that dialogs apply to their controls after InitializeComponent.
/// </summary>
public static class ControlLayout
{
	/// <summary>Puts the product's name in place of the {ProductName} placeholder of each control's text.</summary>
	public static void ApplyProductName(params Control[] controls)
	{
		foreach (var control in controls)
			control.Text = control.Text.Replace("{ProductName}", VisualGDBVersion.Constants.ProductName);
	}
}
