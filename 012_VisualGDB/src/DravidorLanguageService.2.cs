using GalleRio.CppEngine;

internal partial class DravidorLanguageService
{
	LanguageParser LanguageServiceProvider.g1()
	{
		return Wrapper;
	}

	IFontsAndColorsReader LanguageServiceProvider.a()
	{
		return fontsAndColorsReader;
	}
}
