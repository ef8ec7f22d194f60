/*
 * Supplies highlight colors, themed images and memory-view settings by reading them from the
 * active C++ language service. It falls back to default values when the service, its wrapper or
 * its font reader is missing. Instance is a single shared object handed to several tool-window
 * controls.
 */
using System.Drawing;
using GalleRio.CppEngine;
using GalleRio.IntelliSense;
using CppLanguageService;

internal class AdvancedControlHost : IAdvancedControlHost
{
	public void GetSymbolResultHighlightColors(HighlightBrushType type, out Color foreground, out Color background)
	{
		IFontsAndColorsReader reader = CppLanguageServiceObject.ActiveService?.ServiceWrapper?.FontsAndColors;
		if (reader != null)
		{
			reader.GetSymbolResultHighlightColors(type, out foreground, out background);
			return;
		}
		// Out parameters must be assigned on every path, so both colors become default(Color) when
		// no reader exists.
		foreground = background = default(Color);
	}

	public IImageListHolder GetThemedImageList()
	{
		return CppLanguageServiceObject.ActiveService?.ServiceWrapper?.GetImageListHolder();
	}

	public MemoryVisualSettings GetMemoryVisualSettings()
	{
		MemoryVisualSettings? settings = CppLanguageServiceObject.ActiveService?.ServiceWrapper?.FontsAndColors?.GetMemoryVisualSettings();
		return settings.GetValueOrDefault();
	}

	public static readonly AdvancedControlHost Instance = new AdvancedControlHost();
}
