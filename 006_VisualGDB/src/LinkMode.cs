/// <summary>
/// Load state of a project's code model (a CMake code model, a kernel tree). The members keep the
/// short names that the project classes use for them.
/// </summary>
public enum LinkMode
{
	/// <summary>Loaded: the model is up to date.</summary>
	a,
	/// <summary>Failed: loading or configuring the model reported an error.</summary>
	b,
	/// <summary>Not loaded: there is no model yet.</summary>
	c,
	/// <summary>Loading: a reload is running.</summary>
	d,
}
