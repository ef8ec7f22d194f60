/*
 * A vertical scroll bar that cannot receive focus.
 */
using System.Windows.Forms;

internal class NonSelectableScrollBar : VScrollBar
{
	public NonSelectableScrollBar()
	{
		this.SetStyle(ControlStyles.Selectable, false);
	}
}
