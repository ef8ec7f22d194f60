using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GalleRio.GUI;
using VelmeNex.WPF.Basics;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	/// <summary>
	/// The editor pane of a saved trace file: it shows which file is open and its title, and keeps
	/// the tracing GUI host that the file's views are shown through.
	/// </summary>
	public class TraceFileViewerPaneControl : UserControl, IViewerPaneControl
	{
		/// <summary>The open trace file and the GUI host its views go to.</summary>
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			ITracingGUIHost _GUIHost;
			string _DocumentPath, _Title;

			public ITracingGUIHost GUIHost
			{
				get { return _GUIHost; }
				set
				{
					_GUIHost = value;
					OnPropertyChanged(nameof(GUIHost));
				}
			}

			public string DocumentPath
			{
				get { return _DocumentPath; }
				internal set
				{
					_DocumentPath = value;
					OnPropertyChanged(nameof(DocumentPath));
				}
			}

			/// <summary>The title saved in the trace file, or its file name when it has none.</summary>
			public string Title
			{
				get { return _Title; }
				internal set
				{
					_Title = value;
					OnPropertyChanged(nameof(Title));
				}
			}
		}

		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };

		public ControllerImpl Controller { get; } = new ControllerImpl();

		public TraceFileViewerPaneControl()
		{
			Content = _Status;
			_Status.Text = "No trace file is open.";
		}

		public void LoadDocument(string document)
		{
			if (string.IsNullOrEmpty(document))
				throw new ArgumentNullException(nameof(document));
			if (!File.Exists(document))
				throw new FileNotFoundException("Cannot find the trace file", document);

			Controller.DocumentPath = document;
			Controller.Title = TraceFileReader.TryGetTitle(document) ?? Path.GetFileName(document);
			_Status.Text = string.Format("{0}\n{1}", Controller.Title, document);
		}

		public void Close()
		{
			Controller.DocumentPath = null;
			Controller.Title = null;
			_Status.Text = "No trace file is open.";
		}
	}
}
