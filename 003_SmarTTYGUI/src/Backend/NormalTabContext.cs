/*
 * Wraps a terminal control as a tab. It hosts the terminal in a WinFormsHostWrapper, gives it a
 * TextSearcher and two WPF scroll bars, and mirrors the terminal's title, which also serves as the
 * tooltip. Only a SmartTerminal gets a FileExplorer and the VirtualTerminal icon. After a
 * reconnect, the tab opens a new pty channel on the new session and reattaches the terminal to it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;

using VisualTTY;


namespace SmarTTY.GUI.Backend
{
	public class NormalTabContext : ITabContext, INotifyPropertyChanged, ICloseableElement
	{
		SessionWrapper _Session;

		public readonly TerminalEmulatorControl2 Terminal;

		string _Title;


		public TextSearcher Searcher { get; }


		public FrameworkElement VerticalScrollBar { get; } = new WPFScrollBar { Orientation = Orientation.Vertical };

		public FrameworkElement HorizontalScrollBar { get; } = new WPFScrollBar { Orientation = Orientation.Horizontal };


		public NormalTabContext(SessionWrapper sessionWrapper, TerminalEmulatorControl2 term)
		{
			if (term is SmartTerminal virtualTerminal)
				FileExplorer = new FileExplorer(virtualTerminal) { IsVisible = sessionWrapper.VTSettings.ShowFileExplorer };

			_Session = sessionWrapper;
			Terminal = term;

			Control = new WinFormsHostWrapper
			{
				Child = term,
			};

			Searcher = new TextSearcher(term);

			Title = term.Title;
			term.RegisterScrollableViewport((IScrollableViewport)VerticalScrollBar, (IScrollableViewport)HorizontalScrollBar);
			// Keeps Title, and with it PropertyChanged listeners, in step with the terminal's
			// later title changes.
			term.TitleChanged += (s, e) => Title = term.Title;
		}

		public FrameworkElement Control { get; }

		public event PropertyChangedEventHandler PropertyChanged;


		public string Title
		{
			get { return _Title; }
			set
			{
				_Title = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
			}
		}

		public IconType Icon
		{
			get { return Terminal is SmartTerminal ? IconType.VirtualTerminal : IconType.Terminal; }
		}

		public TextEditor EditorControl
		{
			get
			{
				return Terminal;
			}
		}

		public string ToolTip
		{
			get { return Title; }
		}

		public FileExplorer FileExplorer { get; }

		public void FocusMainControl()
		{
			Terminal?.Focus();
		}

		public void OnSessionInactiveChanged(bool isInactive)
		{
			Terminal.IsSessionInactive = isInactive;
		}


		public void OnSessionReconnected(SshConnectionWorker session)
		{
			var tag = Terminal.Tag as TerminalTag;
			// Terminals without a TerminalTag are left untouched.
			if (tag != null)
			{
				var channel = session.OpenPtyCommandChannel(null, "xterm", TerminalColorMode.Default);
				channel.SetStream(TerminalColorMode.Transfer);
				// Old content is cleared and the tag repointed to the new channel before the
				// terminal is marked active and attached.
				Terminal.ClearContent();
				tag.Channel = channel;
				Terminal.IsSessionInactive = false;
				_Session.AttachChannelToControl(Terminal, channel, false);
			}
		}


		#region IDisposable Members

		public void Dispose()
		{
			Terminal.Dispose();
		}

		#endregion

		public void Close()
		{
			// Unlike the editor tab, closes without any prompt.
			_Session.CloseFirstMatchingPage(t => t == this, true);
		}

	}
}
