/*
 * Contracts for one tab page. ITabContext exposes the hosted control, editor, searcher, scroll
 * bars and session callbacks, and ICloseableElement lets an element close itself.
 */
using System;
using System.Windows;

using VisualTTY;


namespace SmarTTY.GUI.Backend
{
	public interface ICloseableElement
	{
		void Close();
	}


	public interface ITabContext : IDisposable
	{
		FrameworkElement Control { get; }

		TextEditor EditorControl { get; }

		string Title { get; }

		IconType Icon { get; }


		void FocusMainControl();

		void OnSessionInactiveChanged(bool isInactive);

		void OnSessionReconnected(SshConnectionWorker session);


		TextSearcher Searcher { get; }

		string ToolTip { get; }

		FileExplorer FileExplorer { get; }

		FrameworkElement VerticalScrollBar { get; }

		FrameworkElement HorizontalScrollBar { get; }
	}
}
