namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// The status line of a Code Explorer view (e.g. "Loading symbols...", or why nothing is
	/// shown); IsError marks a failure.
	/// </summary>
	public class CodeExplorerStatusMessage
	{
		public CodeExplorerStatusMessage(string text, bool isError = false)
		{
			Text = text;
			IsError = isError;
		}

		public string Text { get; }
		public bool IsError { get; }

		public override string ToString() => Text;
	}
}
