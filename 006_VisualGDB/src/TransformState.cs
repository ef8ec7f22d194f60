/// <summary>
/// What the line filters of a build log (ITransformer) report about the line they looked at:
/// whether it carried build progress (HasProgress), the progress as a fraction from 0 to 1 (Progress, negative
/// for none), the text to show with it (ProgressText, null for the default) and whether the line itself is
/// to be left out of the log (SkipLine).
/// </summary>
public struct TransformState
{
	public bool SkipLine;
	public string ProgressText;
	public double Progress;
	public bool HasProgress;
}
