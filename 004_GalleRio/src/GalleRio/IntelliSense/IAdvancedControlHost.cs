/*
 * Lets a control ask its host for a themed image list, for the highlight colors of a symbol result
 * kind, and for memory view settings. IEditorBarManager attaches a WPF element as an editor bar.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalleRio.CppEngine;
using System.Drawing;

namespace GalleRio.IntelliSense
{
	/// <summary>
	/// ValueCount is last, so its implicit value, 5, equals the number of members before it. That
	/// stays true only if new members are added before it.
	/// </summary>
	public enum HighlightBrushType
	{
		None,
		Normal,
		Write,
		Macro,
		MacroWrite,
		ValueCount
	}

	public interface IAdvancedControlHost
	{
		IImageListHolder GetThemedImageList();
		/// <summary>
		/// Returns both colors through out parameters, so one call yields the background and
		/// foreground for the given kind.
		/// </summary>
		void GetSymbolResultHighlightColors(HighlightBrushType type, out System.Drawing.Color backColor, out System.Drawing.Color foreColor);
		MemoryVisualSettings GetMemoryVisualSettings();
	}

	public interface IEditorBarManager
	{
		IDisposable AttachWpfBar(FrameworkElement bar, bool toBack);
	}
}
