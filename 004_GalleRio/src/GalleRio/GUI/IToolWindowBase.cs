/*
 * Sets the lifecycle callbacks every tool window receives: activation, closing, visibility
 * changes, being shown from a menu command, being disabled, and the load-in-progress status. Title
 * changes are reported through an event.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GalleRio.GUI
{
	/// <summary>
	/// Members take implicit values counting up from 0 in declaration order. Inserting a member
	/// anywhere but at the end shifts the value of every later one.
	/// </summary>
	public enum ToolWindowIcon
	{
		Tux,
		ConsoleOld,
		Logcat,
		Embedded,
		Vgdb,
		Comport,
		FileManager,
		Profiler,
		Console,
		Lens,
		Find,
		Graph,
		Tree,
		Memory,
		Timer,
		Test,
		Coverage,
		Output,
		CodeExplorer,
	}

	public interface IToolWindowBase
	{
		event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IsEnabled { get;}
		void OnToolWindowActivating();
		void OnWindowDisablingFromArbitraryThread();
		void OnShownViaMenuCommand();

		void OnToolWindowClosed();
		void OnToolWindowVisibilityChanged(bool isVisible);
		void SetLoadInProgressStatus(bool loadInProgress);
	}
}
