namespace VisualGDB.Backend
{
	/// <summary>
	/// Receives one line of diagnostic output (e.g. why a file is transferred again) with its kind.
	/// </summary>
	public delegate void OutputLineHandler(string text, OutputMessageKind kind);
}
