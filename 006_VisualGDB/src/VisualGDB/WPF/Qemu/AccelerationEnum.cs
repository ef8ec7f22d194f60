/*
 * Acceleration choices, each paired with its display label; Auto comes first.
 */
namespace VisualGDB.WPF.Qemu
{
	public enum AccelerationEnum
	{
		[DisplayLabel("Auto")] Auto,
		[DisplayLabel("None")] None,
		[DisplayLabel("Hyper-V (WHPX)")] WHPX,
		[DisplayLabel("Intel HAXM")] HAX,
	}
}
