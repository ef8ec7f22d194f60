/// <summary>
/// A diagnostic the language service reports for a file: how severe it is, its text, the file it
/// is in and the span it marks. The error list turns each one into a task, and the source keeps
/// them as the places it offers smart tags at.
/// </summary>
public class ErrorItem
{
	public ErrorSeverity Severity;
	public string Text;
	public string FileName;
	public Microsoft.VisualStudio.TextManager.Interop.TextSpan Span;

	public override string ToString()
	{
		return string.Format("{0}({1},{2}): {3}: {4}", FileName, Span.iStartLine + 1, Span.iStartIndex + 1, Severity, Text);
	}
}
