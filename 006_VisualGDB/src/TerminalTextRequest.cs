/// <summary>
/// Text to type into a remote shell as soon as its channel is open (for example a command the
/// user asked to run in the terminal).
/// </summary>
public class TerminalTextRequest
{
	public string Text;

	public TerminalTextRequest(string text)
	{
		Text = text;
	}
}
