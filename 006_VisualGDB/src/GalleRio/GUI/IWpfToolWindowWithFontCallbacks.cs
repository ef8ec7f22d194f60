/*
 * A tool window that applies its fonts and colors from the settings reader it is given.
 */
using LanlaLix.Logic;
using GalleRio;
using GalleRio.CppEngine;
using GalleRio.GUI;
using System.Drawing.Drawing2D;
using System.Windows;

namespace GalleRio.GUI
{
	public interface IWpfToolWindowWithFontCallbacks : IWpfToolWindow, IToolWindowBase
	{
		void ApplyVisualSettings(IFontsAndColorsReader codeVisualSettingsProvider);
	}
}
