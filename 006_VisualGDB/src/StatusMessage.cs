using BuildMode = CMakeProject.BuildMode;

/// <summary>
/// The load state of a project's code model as the project shows it: the mode (c) and whether
/// the model is final (b), i.e. it came from a finished configure run rather than from the cache
/// or an earlier run. Files that reattach existing source files use b to choose how.
/// </summary>
internal struct StatusMessage
{
	/// <summary>The state of the code model.</summary>
	public readonly BuildMode c;

	/// <summary>True when the model comes from a completed configure run.</summary>
	public readonly bool b;

	/// <summary>The state of the code model (the same as c).</summary>
	public BuildMode Mode => c;

	public StatusMessage(BuildMode mode, bool final)
	{
		c = mode;
		b = final;
	}

	/// <summary>A state with the given mode and a model that is not final.</summary>
	public static StatusMessage a(BuildMode mode) => new StatusMessage(mode, false);

	public override string ToString() => b ? c + " (final)" : c.ToString();
}
