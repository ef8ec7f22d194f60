/// <summary>
/// How INativeCodeBrowser.SetEnabled switches an item of the code browser on or off: the item
/// alone, or the item with everything below it.
/// </summary>
public enum EnableMode
{
	Disabled = 0,
	Enabled = 1,
	DisabledRecursive = 2,
	EnabledRecursive = 3,
}
