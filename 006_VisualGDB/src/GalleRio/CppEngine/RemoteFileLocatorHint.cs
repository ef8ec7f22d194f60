using System;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// A note from the remote header locator, with an optional button and progress bar.
	/// </summary>
	public class RemoteFileLocatorHint
	{
		public string Text { get; set; }
		public string ButtonText { get; set; }
		public Action ButtonClickAction { get; set; }
		public bool ShowProgressBar { get; set; }
	}
}
