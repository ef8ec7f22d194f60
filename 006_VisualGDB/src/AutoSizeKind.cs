/// <summary>
/// How the settings window sizes itself around a property page.
/// </summary>
public enum AutoSizeKind
{
	GrowAndShrink,
	GrowOnly,
}
