using System;

/// <summary>
/// Thrown when the user asks to switch to another wizard.
/// </summary>
public class AnotherWizardRequestedException : Exception
{
	/// <summary>
	/// The wizard that was requested.
	/// </summary>
	public readonly WizardRequestKind RequestedWizard;

	/// <summary>
	/// The message is fixed, so callers must read RequestedWizard to know which wizard to open.
	/// </summary>
	public AnotherWizardRequestedException(WizardRequestKind requestedWizard)
		: base("Another wizard was requested")
	{
		RequestedWizard = requestedWizard;
	}

	public enum WizardRequestKind
	{
		Default = 0,
		Alternate = 1,
	}
}
