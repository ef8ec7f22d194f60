using System;
using VisualGDB.ProjectEngine;

/// <summary>
/// A build of a virtual project that the IDE asked for (build, rebuild or clean). Projects raise
/// it as a progress event when they start the build, and pass it on to the code that gathers the
/// build information; the project kinds derive their own requests from it.
/// </summary>
public class BuildEventArgs : EventArgs
{
	public VirtualProjectBuildType BuildType;
}
