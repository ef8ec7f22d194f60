/*
 * Event arguments that carry a single settable string, NewText.
 */
using System;

namespace GalleRio.GUI
{
	public class TitleChangedEventArgs : EventArgs
	{
		public string NewText { get; set; }
	}
}
