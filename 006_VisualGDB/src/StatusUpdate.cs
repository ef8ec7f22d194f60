using VisualGDB.Common_GUI.WPF;

/// <summary>
/// The load state of a project as its tree and commands show it: whether its code model is
/// loading, ready or failed to load, the progress message of a running load, and whether the
/// shown state is final. A project replaces its Status with a new (or changed) StatusUpdate on
/// every step of the load/reload cycle; an action handler (IActionHandler) reports it between
/// Begin and Finish.
/// </summary>
internal class StatusUpdate
{
	/// <summary>A project that starts loading: busy, with the given text as its progress message.</summary>
	public StatusUpdate(string loadingText)
		: this(BuildState.Loading, new BasicStatusMessage(loadingText, -1.0))
	{
	}

	/// <summary>A running load that shows the given progress message.</summary>
	public StatusUpdate(BuildState state, BasicStatusMessage message)
	{
		State = state;
		Message = message;
		IsFinal = state != BuildState.Loading;
	}

	/// <summary>
	/// A state without a message; isFinal tells whether the code model behind it is complete
	/// (false while intermediate results of a load are shown).
	/// </summary>
	public StatusUpdate(BuildState state, bool isFinal)
	{
		State = state;
		IsFinal = isFinal;
	}

	/// <summary>
	/// The settled state: final unless the project is still loading; a failed state carries an
	/// error message.
	/// </summary>
	public static StatusUpdate FromState(BuildState state)
	{
		var status = new StatusUpdate(state, state != BuildState.Loading);
		if (state == BuildState.Failed)
			status.Message = new BasicStatusMessage(StatusReportType.Error, "Failed to load the project");
		return status;
	}

	public BuildState State { get; }

	/// <summary>The progress or error message shown beside the state; null when none.</summary>
	public BasicStatusMessage Message { get; set; }

	public bool IsFinal { get; }

	/// <summary>True while a load or an operation is running.</summary>
	public bool IsBusy => State == BuildState.Loading;

	public override string ToString() => Message?.Text ?? State.ToString();
}
