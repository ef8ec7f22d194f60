using System;

/// <summary>
/// How NameFormatter writes an entity's name: with or without its scope, template arguments and
/// parameter list.
/// </summary>
[Flags]
public enum MemberFlags
{
	None = 0,
	Default = None,
	/// <summary>Only the last component of the name, without the enclosing scopes.</summary>
	ShortName = 1,
	/// <summary>The name with all its enclosing scopes (as it is by default).</summary>
	QualifiedName = 2,
	IncludeScope = QualifiedName,
	/// <summary>Without "&lt;...&gt;" template argument lists.</summary>
	NoTemplateArguments = 4,
	/// <summary>Without the "(...)" parameter list of a function.</summary>
	NoParameters = 8,
	/// <summary>
	/// The parameter list as the engine normalized it for the caller; names the engine reports
	/// are already normalized, so this leaves them as they are.
	/// </summary>
	UseNormalizedParametersFromConsumer = 16,
}
