using System;

/// <summary>
/// Base of the Windows Forms wizard pages. The wizard form prepares each page through
/// ChangePageState, asks it for an error through StateMessage and commits it through Commit;
/// the page list shows, hides and enables its entries from IsListed and IsValid.
/// </summary>
public class PageBase : DpiAwareUserControl
{
	/// <summary>
	/// Why a page is being prepared. The hosts pass Initialize once per page, Activate when the
	/// page is reached going forward and Revisit when it is shown again going back.
	/// </summary>
	public enum ActivationMode
	{
		Initialize,
		Activate,
		Revisit,
		Deactivate,
	}

	/// <summary>
	/// Why a page is committed. The hosts pass Advance when the user moves past the page and
	/// Finish when the wizard completes.
	/// </summary>
	public enum CommitMode
	{
		Advance,
		Finish,
	}

	public delegate void PageEventHandler(PageBase page);

	/// <summary>The page's enabled state or data changed; the host refreshes its buttons.</summary>
	public event EventHandler PageStateChanged;
	/// <summary>The page's inputs changed; the host re-reads StateMessage.</summary>
	public event PageEventHandler CheckErrorState;
	/// <summary>The page reports itself complete; the host may move on.</summary>
	public event EventHandler CompleteChanged;
	/// <summary>The page asks the wizard to close without finishing.</summary>
	public event EventHandler CancelRequested;
	/// <summary>Whether the page's inputs are valid may have changed.</summary>
	public event EventHandler ValidityChanged;
	/// <summary>IsListed changed.</summary>
	public event PageEventHandler StatusChanged;

	private bool _PageEnabled = true;
	private bool _IsListed = true;

	public virtual bool PageEnabled
	{
		get { return _PageEnabled; }
		set
		{
			if (_PageEnabled == value)
				return;
			_PageEnabled = value;
			PageStateChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public bool IsEnabled => PageEnabled;

	/// <summary>Whether the page list shows an entry for this page.</summary>
	public bool IsListed
	{
		get { return _IsListed; }
		set
		{
			if (_IsListed == value)
				return;
			_IsListed = value;
			StatusChanged?.Invoke(this);
		}
	}

	/// <summary>The error that keeps the user from leaving the page, or null when there is none.</summary>
	public string StateMessage => CheckInputsAndReturnErrorIfAny();

	public bool IsValid => StateMessage == null;

	public bool IsComplete => StateMessage == null;

	/// <summary>The host keeps Finish available on this page even while later pages are incomplete.</summary>
	public bool AlwaysDisallowContinue => AlwaysShowFinishButton;

	public virtual bool AlwaysShowFinishButton => false;

	/// <summary>A page without inputs has nothing to report.</summary>
	public virtual string CheckInputsAndReturnErrorIfAny()
	{
		return null;
	}

	/// <summary>Creates the page's controls before it is first shown or committed.</summary>
	public void EnsureCreated()
	{
		if (!Created)
			CreateControl();
	}

	public void ChangePageState(ActivationMode mode)
	{
		OnStepChanged(mode);
	}

	/// <summary>
	/// A page that is shown may hold other data than when it was last checked, so the host is told
	/// to check it again.
	/// </summary>
	public virtual void OnStepChanged(ActivationMode mode)
	{
		if (mode == ActivationMode.Activate || mode == ActivationMode.Revisit)
			NotifyInputsChanged();
	}

	public void Commit(CommitMode mode)
	{
		OnDataChanged(mode);
	}

	/// <summary>The committed data may change what the host shows, so it refreshes.</summary>
	public virtual void OnDataChanged(CommitMode mode)
	{
		PageStateChanged?.Invoke(this, EventArgs.Empty);
	}

	protected void NotifyInputsChanged()
	{
		ValidityChanged?.Invoke(this, EventArgs.Empty);
		CheckErrorState?.Invoke(this);
	}

	/// <summary>Which parts of the page are shown changed; the host lays it out again.</summary>
	protected void ShowHideAdvancedSettings()
	{
		PerformLayout();
		PageStateChanged?.Invoke(this, EventArgs.Empty);
	}
}
