/*
 * Combines the WPF tool window and base tool window contracts. It adds one call that applies
 * settings read from an IFontsAndColorsReader.
 */
using System.Windows;
using System.Windows.Controls;
using GalleRio;
using GalleRio.IntelliSense;
using GalleRio.CppEngine;

namespace GalleRio.GUI
{
	public interface IWpfToolWindowWithFontCallbacks: IWpfToolWindow, IToolWindowBase
	{
		void ApplyVisualSettings(IFontsAndColorsReader codeVisualSettingsProvider);
	}
}
