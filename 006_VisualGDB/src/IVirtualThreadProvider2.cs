using System.Collections.Generic;

/// <summary>
/// A thread provider that also names the RTOS thread running now, carries settings of its own
/// (kept in the debug preferences between sessions) and adds controls to the threads toolbar.
/// </summary>
public interface IVirtualThreadProvider2 : IVirtualThreadProvider
{
	/// <summary>The ID of the thread executing now; null when the provider cannot tell.</summary>
	int? GetActiveVirtualThreadId(IGlobalExpressionEvaluator evaluator);

	/// <summary>Applies the settings saved for the provider.</summary>
	void SetConfiguration(Dictionary<string, string> configuration);

	/// <summary>The settings to save, or null when they did not change since the last call.</summary>
	Dictionary<string, string> GetConfigurationIfChanged();

	/// <summary>The controls the provider adds to the threads toolbar; null for none.</summary>
	object[] CreateToolbarContents();
}
