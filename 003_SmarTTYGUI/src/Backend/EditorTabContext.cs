/*
 * Shows a file opened in a VirtualTextBox as a tab. The editor is hosted in a WinFormsHostWrapper
 * for WPF, gets its own TextSearcher, and uses two WPF scroll bars as its viewports. The file name
 * becomes the title and the full path becomes the tooltip. Closing asks whether to save unsaved
 * changes before the session removes the tab.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;

using VisualTTY;


namespace SmarTTY.GUI.Backend
{
	public class EditorTabContext : ITabContext, INotifyPropertyChanged, ICloseableElement
	{
		SessionWrapper _Session;

		public readonly VirtualTextBox Editor;
		string _Title;
		public readonly string FilePath;


		public FrameworkElement VerticalScrollBar { get; } = new WPFScrollBar { Orientation = Orientation.Vertical };

		public FrameworkElement HorizontalScrollBar { get; } = new WPFScrollBar { Orientation = Orientation.Horizontal };


		public EditorTabContext(SessionWrapper sessionWrapper, VirtualTextBox editor, string filePath)
		{
			Editor = editor;
			_Session = sessionWrapper;

			Control = new WinFormsHostWrapper
			{
				Child = editor,
			};

			Searcher = new TextSearcher(editor);

			// The casts succeed because both bars are created as WPFScrollBar, which implements
			// IScrollableViewport.
			editor.RegisterScrollableViewport((IScrollableViewport)VerticalScrollBar, (IScrollableViewport)HorizontalScrollBar);

			Title = System.IO.Path.GetFileName(filePath);
			FilePath = filePath;
		}

		public FrameworkElement Control { get; }

		public FileExplorer FileExplorer
		{
			// Editor tabs have no file explorer pane.
			get { return null; }
		}

		public TextEditor EditorControl
		{
			get
			{
				return Editor;
			}
		}

		public string Title
		{
			get
			{
				return _Title;
			}
			set
			{
				_Title = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
			}
		}

		public IconType Icon
		{
			get { return IconType.Editor; }
		}

		public TextSearcher Searcher { get; }

		public event PropertyChangedEventHandler PropertyChanged;

		public string ToolTip
		{
			get { return FilePath; }
		}


		public void Close()
		{
			if (Editor.IsModified)
			{
				var result = MessageBoxes.YesNoCancel($"Save {FilePath}?");
				// Cancel keeps the tab open. Yes saves, and keeps the tab open if Save reports
				// failure. No, or any other result, falls through and closes the tab without
				// saving.
				switch (result)
				{
					case System.Windows.Forms.DialogResult.Cancel:
						return;

					case System.Windows.Forms.DialogResult.Yes:
						if (!Editor.Save())
							return;
						break;
				}
			}

			// Matches by reference, so only this tab is removed.
			_Session.CloseFirstMatchingPage(t => t == this, true);
		}


		public void Dispose()
		{
			Editor.Dispose();
		}


		public void FocusMainControl()
		{
			Editor?.Focus();
		}


		public void OnSessionInactiveChanged(bool isInactive)
		{
		}


		public void OnSessionReconnected(SshConnectionWorker session)
		{
		}
	}
}
