using System;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// A command started on behalf of a window; disposing it stops the command if it still runs.
	/// </summary>
	public interface IManagedCommand : IDisposable
	{
	}
}
