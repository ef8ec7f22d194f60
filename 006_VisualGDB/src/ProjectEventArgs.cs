using System;

/// <summary>
/// A project asks its host to act: build, rebuild or another kind of action (Kind, the build
/// type of the request), optionally for one of its items. Projects derive from it to pass what
/// the action needs; it is the build request the project engine raises (BuildEventArgs).
/// </summary>
public class ProjectEventArgs : BuildEventArgs
{
	public VisualGDB.ProjectEngine.VirtualProjectBuildType Kind
	{
		get { return BuildType; }
		set { BuildType = value; }
	}

	/// <summary>The item the event is about; null for the whole project.</summary>
	public object Item;
}
