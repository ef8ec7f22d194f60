/*
 * Lists the kinds of code relation a jump search can show, from references to quick info.
 */
using ZalmeZa;

namespace VisualGDB.Backend.JalsaVio
{
	public enum CodeJumpPlane
	{
		References,
		Calls,
		Overrides,		
		Classes,
		DataUse,
		FunctionPointerAssignments,
		QuickInfo,
	}
}
