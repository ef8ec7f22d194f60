using System;

/// <summary>
/// The status line a project keeps while it loads and reloads its model (handed out by the
/// connection factory): b_2 shows a status message, a_2 clears it once the operation has ended,
/// and disposing it closes the status line.
/// </summary>
internal interface f : IDisposable
{
	void b_2(string status);
	void a_2();
}
