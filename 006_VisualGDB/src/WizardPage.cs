using System;
using VisualGDB.WPF.Wizards;

internal class WizardPage : PageBase
{
	public delegate void PageEventHandler(WizardPage page);

	/// <summary>Fires when the page becomes active.</summary>
	public event PageEventHandler Entering;
	/// <summary>Fires when the page is left.</summary>
	public event PageEventHandler Leaving;
	/// <summary>Fires when the page data is being updated.</summary>
	public event PageEventHandler Updating;

	/// <summary>
	/// Entering runs after the base class handles activation, and Leaving runs on deactivation
	/// only.
	/// </summary>
	public override void OnStepChanged(ActivationMode mode)
	{
		base.OnStepChanged(mode);
		if (mode == ActivationMode.Activate)
		{
			if (Entering != null)
				Entering(this);
		}
		else if (mode == ActivationMode.Deactivate && Leaving != null)
			Leaving(this);
	}

	[Obsolete("Switch all remaining pages to WPF", true)]
	public WPFWizardPageController GetPageController()
	{
		return null;
	}

	/// <summary>
	/// Updating fires only when data is saved, not on other commit modes.
	/// </summary>
	public override void OnDataChanged(CommitMode mode)
	{
		base.OnDataChanged(mode);
		if (Updating != null && mode == CommitMode.Advance)
			Updating(this);
	}
}
