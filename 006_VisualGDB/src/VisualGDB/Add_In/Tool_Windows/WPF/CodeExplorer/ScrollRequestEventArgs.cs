using System;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// Asks the view to scroll the given item into view.
	/// </summary>
	public class ScrollRequestEventArgs<T> : EventArgs
	{
		public readonly T Item;

		public ScrollRequestEventArgs(T item)
		{
			Item = item;
		}
	}
}
