using System;
using GalleRio.CppEngine;

/// <summary>
/// What the package's shared machinery (idle processing, colour cache checks, editor bars) needs
/// from one of its language services. g1 is the language parser the service wraps; a is the fonts
/// and colours reader it paints with.
/// </summary>
public interface LanguageServiceProvider
{
	IFontsAndColorsReader FontsAndColors { get; }

	IndentSettings IndentSettings { get; }

	bool IsDebugging { get; }

	object GetService(Type serviceType);

	void OnIdle(bool periodic);

	ILanguageService g1();

	IFontsAndColorsReader a();
}
