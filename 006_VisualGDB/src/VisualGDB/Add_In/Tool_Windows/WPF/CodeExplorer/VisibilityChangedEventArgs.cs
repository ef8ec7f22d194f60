using System;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// The view was shown or hidden.
	/// </summary>
	public class VisibilityChangedEventArgs : EventArgs
	{
		public readonly bool IsVisible;

		public VisibilityChangedEventArgs(bool isVisible)
		{
			IsVisible = isVisible;
		}
	}
}
