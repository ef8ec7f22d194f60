using System;
using System.Windows.Forms;

namespace VisualTTY
{
	/// <summary>
	/// A scroll bar that a text control drives from outside: the control sets the range and the
	/// position, and hears when the user moves the bar.
	/// </summary>
	public interface IScrollableViewport : IDisposable
	{
		int DimensionMin { get; }
		int DimensionMax { get; }
		/// <summary>The total length of the content, when it differs from DimensionMax; 0 otherwise.</summary>
		int DimensionTotalMax { get; }
		int DimensionPosition { get; set; }
		Limits Limits { get; set; }
		bool Visible { get; set; }

		/// <summary>Raised when the user moves the bar.</summary>
		event EventHandler ValueChanged;

		/// <summary>Attaches the bar to a text control, along the given edge.</summary>
		void Register(TextBrowserControl readonlyTextBrowser, DockStyle edge);
	}
}
