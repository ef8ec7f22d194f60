using BuildMode = CMakeProject.BuildMode;

/// <summary>
/// The load state of a project's code model as the project shows it: the mode (ModelState) and whether
/// the model is final (IsFinal), i.e. it came from a finished configure run rather than from the cache
/// or an earlier run. Files that reattach existing source files use IsFinal to choose how.
/// </summary>
internal struct StatusMessage
{
	/// <summary>The state of the code model.</summary>
	public readonly BuildMode ModelState;

	/// <summary>True when the model comes from a completed configure run.</summary>
	public readonly bool IsFinal;

	/// <summary>The state of the code model (the same as ModelState).</summary>
	public BuildMode Mode => ModelState;

	public StatusMessage(BuildMode mode, bool final)
	{
		ModelState = mode;
		IsFinal = final;
	}

	/// <summary>A state with the given mode and a model that is not final.</summary>
	public static StatusMessage FromMode(BuildMode mode) => new StatusMessage(mode, false);

	public override string ToString() => IsFinal ? ModelState + " (final)" : ModelState.ToString();
}
