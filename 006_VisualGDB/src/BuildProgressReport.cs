/// <summary>
/// What a build output line told about the build's progress: whether it was a progress report
/// (IsProgressReport), the fraction done (Fraction, between 0 and 1, or negative when unknown), the text to show (Text)
/// and whether the line itself is to be hidden from the log (HideLine).
/// </summary>
public struct BuildProgressReport
{
	public bool HideLine;
	public string Text;
	public double Fraction;
	public bool IsProgressReport;
}
