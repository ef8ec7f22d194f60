using LanlaLix.Logic;
using GalleRio;
using System;
using System.Drawing;

namespace GalleRio.IntelliSense
{
	/// <summary>
	/// Holds a themed image list whose images are fetched by index; the holder is disposable
	/// because ownership passes to whoever obtains it.
	/// </summary>
	public interface IImageListHolder : IDisposable
	{
		int ImageCount { get; }
		System.Windows.Media.Imaging.BitmapImage GetImage(int index);
	}

	public interface IEditorBarManager
	{
		IDisposable AttachWpfBar(System.Windows.FrameworkElement bar, bool toBack);
	}

	public enum HighlightBrushType { None, Normal, Write, Macro, MacroWrite, ValueCount }
	/// <summary>Allows control on an event level to receive additional information pertaining to Intelli-sense database</summary>
	public interface IAdvancedControlHost
	{
		/// <summary>
		/// The caller must dispose the returned holder.
		/// </summary>
		IImageListHolder GetThemedImageList(); //ownership is transferred to caller
		void GetSymbolResultHighlightColors(HighlightBrushType type, out Color backColor, out Color foreColor);
		GalleRio.CppEngine.MemoryVisualSettings GetMemoryVisualSettings();
	}
}
