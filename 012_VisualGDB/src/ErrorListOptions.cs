/// <summary>
/// Which severities of the language service's diagnostics are put into the error list.
/// </summary>
public class ErrorListOptions
{
	public bool ShowErrors = true;
	public bool ShowWarnings = true;
	public bool ShowMessages = true;
}
