/// <summary>
/// The language of a completion point, or the kind of element expected there.
/// </summary>
public enum LanguageKind
{
	None,
	C,
	Cpp,
	/// <summary>Only type qualifiers (const, override...) can follow, e.g. after a method's parameter list.</summary>
	TypeQualifier,
}
