using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace AlviVia
{
	/// <summary>
	/// A toolbar button that opens its context menu below itself when clicked.
	/// </summary>
	public class DropDownButton : Button
	{
		protected override void OnClick()
		{
			base.OnClick();
			var menu = ContextMenu;
			if (menu == null)
				return;
			menu.PlacementTarget = this;
			menu.Placement = PlacementMode.Bottom;
			menu.DataContext = DataContext;
			menu.IsOpen = true;
		}
	}
}
