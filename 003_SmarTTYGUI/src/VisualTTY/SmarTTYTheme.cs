using System.ComponentModel;

namespace VisualTTY
{
	/// <summary>
	/// The color scheme of the terminal program's windows.
	/// </summary>
	public enum SmarTTYTheme
	{
		[Description("Black and white")]
		BlackAndWhite,
		[Description("Dark")]
		Dark,
	}
}
