/*
 * Package list filters; each Description attribute holds the display label.
 */
using System.ComponentModel;

namespace SmarTTY.GUI
{
	public enum PackageTypeFilter
	{
		[Description("All")] All,
		[Description("Installed packages")] Installed,
		[Description("Updates")] Updates,
	}
}
