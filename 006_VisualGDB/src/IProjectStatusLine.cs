using System;

/// <summary>
/// The status line a project keeps while it loads and reloads its model (handed out by the
/// connection factory): ShowStatus shows a status message, ClearStatus clears it once the operation has ended,
/// and disposing it closes the status line.
/// </summary>
internal interface IProjectStatusLine : IDisposable
{
	void ShowStatus(string status);
	void ClearStatus();
}
