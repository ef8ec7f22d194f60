/*
 * Bit flags for three tools; values combine, so 1|4 gives 5.
 */
using System;

namespace VisualGDB.WPF.Wizards.Controls
{
	[Flags]
	public enum CommonTools
	{
		None = 0,
		Python3 = 1,
		Git = 2,
		CMake = 4,
	}
}
