using System;

namespace VisualTTY
{
	/// <summary>
	/// A control shown as one of several documents of a window (a terminal or an editor tab): it
	/// reports Ctrl+Tab so that the window can switch between its documents.
	/// </summary>
	public interface IDocker
	{
		/// <summary>
		/// Calls the handler with this control whenever Ctrl+Tab (true with Shift) is pressed in it.
		/// </summary>
		void MultiDocumentBrowser_CtrlTabPressed(Action<IDocker, bool> handler);
	}
}
