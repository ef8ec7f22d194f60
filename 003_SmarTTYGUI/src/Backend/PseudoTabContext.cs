/*
 * A placeholder tab with no content. Every content member returns null or does nothing, while
 * Icon, ToolTip, IsNewSessionShortcut and ActivationHandler are settable, with Add as the default
 * icon.
 */
using System;
using System.Windows;

using VisualTTY;

namespace SmarTTY.GUI.Backend
{
	public class PseudoTabContext : ITabContext
	{
		/// <summary>
		/// Public callback field receiving an ITabContext.
		/// </summary>
		public Action<ITabContext> ActivationHandler;

		public FrameworkElement Control { get; }

		public IconType Icon { get; set; } = IconType.Add;


		/// <summary>
		/// Title is always null for this tab.
		/// </summary>
		public string Title => null;


		public void Dispose()
		{
		}


		public TextEditor EditorControl
		{
			get { return null; }
		}


		public TextSearcher Searcher
		{
			get { return null; }
		}


		public FrameworkElement VerticalScrollBar
		{
			get { return null; }
		}


		public FrameworkElement HorizontalScrollBar
		{
			get { return null; }
		}


		public bool IsNewSessionShortcut { get; set; }


		public FileExplorer FileExplorer
		{
			get { return null; }
		}


		public string ToolTip { get; set; }


		public void FocusMainControl()
		{
		}


		public void OnSessionInactiveChanged(bool isInactive)
		{
		}


		public void OnSessionReconnected(SshConnectionWorker session)
		{
		}
	}
}
