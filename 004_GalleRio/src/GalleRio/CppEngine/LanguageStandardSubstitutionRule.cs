/*
 * Pairs an old standard year with a new one, both held as strings. As a struct, the pair is copied
 * by value, and unset fields are null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace GalleRio.CppEngine
{
	public struct LanguageStandardSubstitutionRule
	{
		public string OldStandardYear;
		public string NewStandardYear;
	}
}
