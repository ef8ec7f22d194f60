/*
 * Lets the SmartTextBox that contains the focused WPF element consume an Escape key press before
 * normal message processing runs.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using GalleRio.GUI;
using System.Windows;
using VelmeNex.WPF;
using VelmeNex.WPF.SmartTextEditors;
using System.Windows.Input;

public class EscapeAwareToolWindow<_ControlClass> : FactoryToolWindow<_ControlClass> where _ControlClass : FrameworkElement, IWpfToolWindow
{
	public EscapeAwareToolWindow(Func<_ControlClass> construct, ToolWindowIcon icon, string caption)
		: base(construct, icon, caption)
	{

	}

	protected override bool PreProcessMessage(ref Message msg)
	{
		int WM_KEYFIRST = 0x0100;
		int VK_ESCAPE = 27;

		// Only Escape key-down messages are examined, and only after the control exists;
		// GetControl(false) never creates it.
		if (msg.Msg == WM_KEYFIRST && (int)msg.WParam == VK_ESCAPE && GetControl(false)!=null)
		{
			var f = System.Windows.Input.Keyboard.FocusedElement as DependencyObject;
			var smt = WPFTools.FindVisualParent<SmartTextBox>(f);
			// Returning true marks the message handled; with no SmartTextBox ancestor, or if it
			// declines, base handling runs.
			if (smt?.TryConsumeEscape() == true)
				return true;
		}

		return base.PreProcessMessage(ref msg);
	}
}
