/*
 * Exposes the service's Wrapper and fonts-and-colors reader through explicit
 * LanguageServiceProvider members.
 */
using GalleRio.CppEngine;

internal partial class DravidorLanguageService
{
	ILanguageService LanguageServiceProvider.g1()
	{
		return Wrapper;
	}

	IFontsAndColorsReader LanguageServiceProvider.a()
	{
		return fontsAndColorsReader;
	}
}
