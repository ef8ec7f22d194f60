using System;

/// <summary>
/// Tells the listeners of a configuration set which configuration changed (a, its
/// "build type|platform" key) and how (b: added, removed...).
/// </summary>
public class gy : EventArgs
{
	public string a;
	public n43 b;

	public override string ToString() => b + " " + a;
}
