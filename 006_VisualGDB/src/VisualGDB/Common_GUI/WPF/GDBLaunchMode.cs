/*
 * Chooses how the debugger starts: a new instance, attach, Python, a stub or custom.
 */
namespace VisualGDB.Common_GUI.WPF
{
	public enum GDBLaunchMode
	{
		NewInstance,
		Attach,
		Python,
		GDBStub,
		Custom,
	}
}
