/// <summary>
/// What a build output line told about the build's progress: whether it was a progress report
/// (d), the fraction done (c, between 0 and 1, or negative when unknown), the text to show (b)
/// and whether the line itself is to be hidden from the log (a).
/// </summary>
public struct f6
{
	public bool a;
	public string b;
	public double c;
	public bool d;
}
