/// <summary>
/// Base of the adornments the language service collects for the editor to show between lines
/// (e.g. rows of code annotations).
/// </summary>
public abstract class AdornmentBase
{
	protected AdornmentBase()
	{
	}
}
