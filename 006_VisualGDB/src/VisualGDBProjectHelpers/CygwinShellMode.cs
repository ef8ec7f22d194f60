namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Whether commands of a Cygwin-style toolchain on a Windows host run through its bash.exe.
	/// </summary>
	public enum CygwinShellMode
	{
		/// <summary>
		/// Commands run directly, with Windows paths.
		/// </summary>
		DontUse,
		/// <summary>
		/// Commands run as bash -c "...".
		/// </summary>
		Bash,
		/// <summary>
		/// Commands run as bash --login -c "cd dir &amp;&amp; ...", so the login profile sets up the
		/// environment.
		/// </summary>
		InteractiveBash,
	}
}
