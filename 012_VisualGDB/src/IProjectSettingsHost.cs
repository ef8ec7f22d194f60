using System;

/// <summary>
/// A window that edits a project's settings: whether unsaved edits are waiting to be applied
/// (so reparsing must wait), and a way to run an action once the editor lets it through.
/// </summary>
public interface IProjectSettingsHost
{
	bool ReparsePending { get; }

	void PassLocationFilter(Action callback);
}
