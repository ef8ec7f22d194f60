/*
 * A WindowsFormsHost that passes WPF keyboard focus on to its hosted WinForms child, when one is
 * set.
 */
using System.Windows;
using System.Windows.Forms.Integration;

namespace SmarTTY.GUI.Backend
{
	class WinFormsHostWrapper : WindowsFormsHost
	{
		protected override void OnIsKeyboardFocusedChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnIsKeyboardFocusedChanged(e);

			if (e.NewValue is bool isFocused && isFocused)
			{
				if (Child != null)
					Child.Focus();
			}
		}
	}
}
