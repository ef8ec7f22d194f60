/// <summary>
/// Requests a property page can make to the settings window that hosts it: apply a one-way
/// transform to the project, or close the window and run an action on the project.
/// </summary>
internal interface IWindowRequests
{
	event NodeActionHandler OneWayTransformRequested;
	event ActionHandler RequestCloseWindowAndRunProjectAction;
}
