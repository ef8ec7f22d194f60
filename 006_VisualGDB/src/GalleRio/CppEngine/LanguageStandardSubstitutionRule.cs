/*
 * Pairs an old language standard year with the year that replaces it.
 */
namespace GalleRio.CppEngine
{
	public struct LanguageStandardSubstitutionRule
	{
		public string OldStandardYear, NewStandardYear;
	}
}
