using System;

/// <summary>
/// A project asks its host to act: build, rebuild or another kind of action (Kind), optionally
/// for one of its items. Projects derive from it to pass what the action needs.
/// </summary>
public class ProjectEventArgs : EventArgs
{
	public VisualGDB.ProjectEngine.VirtualProjectBuildType Kind;

	/// <summary>The item the event is about; null for the whole project.</summary>
	public object Item;
}
