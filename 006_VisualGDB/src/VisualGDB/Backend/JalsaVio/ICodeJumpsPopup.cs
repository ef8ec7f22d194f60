/*
 * Raises events when the popup's visual parent changes, when a search starts, and when the popup
 * asks to be closed.
 */
using System;
using System.Windows;

namespace VisualGDB.Backend.JalsaVio
{
	public interface ICodeJumpsPopup
	{
		event Action<DependencyObject> VisualParentChanged;
		event Action SearchStarting;
		event Action RequestClosePopup;
	}
}
