using System.Collections.Generic;

/// <summary>
/// Lists the processes running on a machine, for choosing the one to attach to.
/// </summary>
public abstract class ProcessSource
{
	/// <summary>
	/// The processes running now.
	/// </summary>
	public abstract IEnumerable<ProcessInfo> a_2();

	/// <summary>
	/// The machine the processes run on, for titles.
	/// </summary>
	public abstract string MachineName { get; }
}
