namespace VisualTTY
{
	/// <summary>
	/// Which X server a terminal session forwards X11 programs to: none, VcXsrv, Xming, or one the
	/// user set up.
	/// </summary>
	public enum XServerType
	{
		None,
		Custom,
		VCXSRV,
		XMing,
	}
}
