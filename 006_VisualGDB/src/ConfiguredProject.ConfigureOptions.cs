internal abstract partial class ConfiguredProject
{
	/// <summary>
	/// Extra settings for one run of the configure step (Reconfigure), handed unchanged to the
	/// project kind's StartConfigureProcess. Null asks for a plain configure run; a project kind
	/// that takes settings for it derives its own options from this class.
	/// </summary>
	public class ConfigureOptions
	{
	}
}
