/// <summary>
/// What the line filters of a build log (ITransformer) report about the line they looked at:
/// whether it carried build progress (d), the progress as a fraction from 0 to 1 (c, negative
/// for none), the text to show with it (b, null for the default) and whether the line itself is
/// to be left out of the log (a).
/// </summary>
public struct TransformState
{
	public bool a;
	public string b;
	public double c;
	public bool d;
}
