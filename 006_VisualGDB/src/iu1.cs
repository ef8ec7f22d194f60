using System;

/// <summary>
/// Tells the listeners of a configuration set that one configuration was added to it or removed
/// from it: a is the configuration's display name, b what happened to it.
/// </summary>
public class iu1 : EventArgs
{
	public string a;
	public dm2 b;
}
