namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// How program arguments are quoted on the gdbserver command line.
	/// </summary>
	public enum GDBServerArgumentEscapingMode
	{
		/// <summary>
		/// Chosen from the gdbserver version.
		/// </summary>
		Autodetect,
		/// <summary>
		/// gdbserver passes the arguments to a shell once.
		/// </summary>
		Single,
		/// <summary>
		/// The arguments pass through two shells and are quoted twice.
		/// </summary>
		Double,
	}
}
