using System;

namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// Polls the memory of the running program for the live variables created through it, and tells
	/// the GUI (on its thread) after each round which variables were read and which changed.
	/// </summary>
	public interface ILiveMemoryManager
	{
		event EventHandler<LiveVariablesUpdatedEventArgs> UpdateLiveVariableGUI;
	}
}
