namespace VisualGDBExtensibility
{
	/// <summary>
	/// The build output as a plugin sees it.
	/// </summary>
	public interface IVisualGDBOutput
	{
		void OutputLine(string message);

		void OutputLine(string format, params object[] args);

		/// <summary>
		/// Whether the user asked for detailed output.
		/// </summary>
		bool VerboseMode { get; }
	}
}
