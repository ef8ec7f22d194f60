/// <summary>
/// The text a completion session replaced when it started (Original) and what it put there
/// (Replacement), so the replacement can be undone when the session ends without a commit. Both
/// are null when nothing was replaced.
/// </summary>
public class CommonPrefix
{
	public string Original;
	public string Replacement;
}
