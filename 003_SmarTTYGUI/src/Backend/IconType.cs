/*
 * Tab icon kinds; pseudo tabs default to Add.
 */
namespace SmarTTY.GUI.Backend
{
	public enum IconType
	{
		Terminal,
		VirtualTerminal,
		Add,
		New,
		Editor,
		Open,
		AddVirtual,
	}
}
