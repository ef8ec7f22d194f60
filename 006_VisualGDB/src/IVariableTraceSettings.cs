using System.Collections.Generic;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;

/// <summary>
/// The trace settings saved for traced variables: the trace mode chosen for a variable (by its
/// unique ID), the modes chosen for its children, and the view chosen for a kind of value.
/// </summary>
public interface IVariableTraceSettings
{
	/// <summary>
	/// The saved mode of the variable; null when none was saved.
	/// </summary>
	VariableTraceMode? GetMode(string uniqueID);

	/// <summary>
	/// The saved modes of the variable's children, by the children's unique IDs; null or empty when
	/// none were saved.
	/// </summary>
	IDictionary<string, VariableTraceMode> GetAllModes(string uniqueID);

	/// <summary>
	/// The ID of the view saved for viewKey; null when none was saved.
	/// </summary>
	string Describe(string viewKey);
}
