/*
 * A ListBox that skips mouse-move handling for events it raises on itself while holding mouse
 * capture, and handles all other mouse moves normally.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace VisualGDB.WPF.Adornments
{
	public class PopupFriendlyListBox : ListBox
	{
		public bool OnMouseMoveInProgress
		{
			get;
			private set;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (e.OriginalSource == this && Mouse.Captured == this)
				return;
			base.OnMouseMove(e);
		}
	}
}
