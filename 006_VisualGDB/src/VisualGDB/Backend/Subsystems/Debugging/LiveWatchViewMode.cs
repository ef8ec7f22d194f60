/*
 * Chooses what a live watch shows: all globals, specific variables or a custom set.
 */
using ZalmeZa;
using VisualGDBExtensibility;
using VisualGDB.Backend;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	public enum LiveWatchViewMode
	{
		AllGlobals,
		SpecificVariables,
		Custom,
	}
}
