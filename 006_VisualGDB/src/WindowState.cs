/// <summary>
/// Window display states with explicit values; these skip 3, so they are not contiguous.
/// </summary>
public enum WindowState
{
	Normal = 0,
	Minimized = 1,
	Maximized = 2,
	Restored = 4,

}
