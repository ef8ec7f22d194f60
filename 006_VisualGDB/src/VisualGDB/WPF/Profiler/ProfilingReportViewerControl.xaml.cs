/*
 * Shows a profiler report in a function tree and lets the user switch views, sort modes, name
 * length and line-level detail. SetReportFile replaces the ControllerImpl, which serves as the
 * binding source. Each view-changing property calls UpdateNodeList to rebuild the tree from the
 * function-level or line-level data, with a filter chosen by the view mode. If the report has
 * build info, the first project's settings are loaded to map recorded source paths to local files.
 * These mapped paths are used for go-to-location and for showing source text in line nodes.
 */
using MeldeTia.Tools;
using LanlaLix;
using LanlaLix.GUI;
using LanlaLix.Logic;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.WPF.Profiler
{
	public partial class ProfilingReportViewerControl : UserControl, IDisposable, IEditorView
	{
		public ProfilingReportViewerControl()
		{
			InitializeComponent();
		}

		public ControllerImpl Controller
		{
			get;
			private set;
		}

		public void SetReportFile(ProfilerReportFile file)
		{
			// Disposing the old controller unhooks it from the viewer's sort event and releases
			// its annotation source and mapping context before it is replaced.
			Controller?.Dispose();

			if (file == null)
			{
				Controller = null;
				DataContext = null;
			}
			else
				DataContext = Controller = new ControllerImpl(treeViewer, file);
		}

		public class ControllerImpl : INotifyPropertyChanged, IDisposable
		{
			bool _ShowLineNodes;
			ProfilingReportViewMode _ViewMode;
			FunctionTreeViewerWrapper _TreeViewer;
			ProfilerReportFile _File;
			string _RootFunctionFilter;
			readonly ProjectEntry[] _AllProjects;
			readonly AnnotationSource _AnnotationSource;
			ProjectContext4 _MappingContext;
			bool _ShortenCppNames;
			CallTreeProfile.Reader _DisplayedTree;

			public ControllerImpl(FunctionTreeViewerWrapper functionTreeViewerWrapper, ProfilerReportFile file)
			{
				_TreeViewer = functionTreeViewerWrapper;
				_File = file;

				if (file.Build != null)
				{
					// Enumerates projects, retrying for up to 5 seconds and pumping Windows Forms
					// messages between attempts. After that, the project list stays empty and no
					// mapping context is loaded.
					for (var start = DateTime.Now; ;)
					{
						try
						{
							var prjs = HostHelpers.AppServices.ProjectRegistry.ProjectCollection.GetProjects(false).Select((p) => new ProjectEntry { ShortName = p.DisplayName, FullPath = p.OutputPath }).ToArray();
							_AllProjects = prjs;
							break;
						}
						catch
						{
							if ((DateTime.Now - start).TotalMilliseconds > 5000)
							{
								_AllProjects = new ProjectEntry[] { };
								break;
							}

							System.Windows.Forms.Application.DoEvents();
						}
					}

					_AnnotationSource = new AnnotationSource(file);

					if (_AllProjects.Length > 0)
						SetActiveProject(_AllProjects[0]);

					_AnnotationSource.SetMappingDataDirty();
				}

				HasInterruptHandlers = file.IsInstrumentationReport && !file.HasInstrumentedLines;

				_TreeViewer.SortModeChanged += OnSortModeChanged;

				// Time-based sort modes are added only for instrumentation reports. The two
				// sample-based modes are always added.
				if (file.IsInstrumentationReport)
				{
					AllSortModes.Add(FunctionTreeSortMode.InclusiveTime);
					AllSortModes.Add(FunctionTreeSortMode.ExclusiveTime);
					AllSortModes.Add(FunctionTreeSortMode.InclusiveTimeAverage);
					AllSortModes.Add(FunctionTreeSortMode.ExclusiveTimeAverage);
				}
				AllSortModes.Add(FunctionTreeSortMode.InclusiveThenExclusiveSamples);
				AllSortModes.Add(FunctionTreeSortMode.ExclusiveThenInclusiveSamples);

				// Assigning this property also runs UpdateNodeList, which fills the tree for the
				// first time.
				ShowLineNodesOrRelocateISRs = false;	//Sets the dirty flag

				// Reports with a main function open on the tree rooted at main, which rebuilds the
				// list again.
				if (_File.FunctionLevelTree.HasMainFunction)
					ViewMode = ProfilingReportViewMode.TreeFromMain;
			}

			void OnSortModeChanged(FunctionTreeSortMode mode)
			{
				OnPropertyChanged(nameof(CurrentSortMode));
			}

			/// <summary>
			/// Switches to the all-functions view, looks up the node in the current effective tree
			/// and expands to it by its unique ID. Any failure is shown to the user rather than
			/// thrown.
			/// </summary>
			public void GoToNodeByInternalIndex(int nodeIndex)
			{
				try
				{
					ViewMode = ProfilingReportViewMode.AllFunctions;
					var node = EffectiveTree.GetNodeByIndex(nodeIndex, true);
					_TreeViewer.ExpandAndSelectNode(new[] { node.UniqueID });
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}

			}

			/// <summary>
			/// Does nothing if the project is no longer registered. A failure while loading
			/// settings is only logged.
			/// </summary>
			void SetActiveProject(ProjectEntry prj)
			{
				var raw = HostHelpers.AppServices.ProjectRegistry.FindProject(prj.FullPath);
				if (raw == null)
					return;

				try
				{
					VisualGDBProjectSettings2 settings = SettingsSerializers.LoadProjectSettings(raw.GetSettingsFile(null));
					_MappingContext?.Dispose();
					_MappingContext = new ProjectContext4(settings, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.Default, null, null);
					_AnnotationSource?.SetMappingContext(_MappingContext);
				}
				catch (Exception ex)
				{
					Logger.Log2.ReportException(ex, "failed to load project context for file mapping for " + prj.FullPath);
				}
			}

			/// <summary>
			/// Forwards to the tree viewer. Sort changes made in the viewer itself reach bindings
			/// through OnSortModeChanged.
			/// </summary>
			public FunctionTreeSortMode CurrentSortMode
			{
				get { return _TreeViewer.CurrentSortMode; }
				set { _TreeViewer.CurrentSortMode = value; }
			}

			public Visibility FilterVisibility
			{
				get
				{
					if (_ViewMode == ProfilingReportViewMode.AllFunctions)
						return Visibility.Visible;
					else
						return Visibility.Collapsed;
				}
			}

			public Visibility StartWithVisibility
			{
				get
				{
					if (_File.FunctionLevelTree.HasNRB)
						return Visibility.Visible;
					else
						return Visibility.Collapsed;
				}
			}

			/// <summary>
			/// Switches between the line-level and function-level trees. Rebuilding afterwards
			/// tries to reselect the same node in the new tree.
			/// </summary>
			public bool ShowLineNodesOrRelocateISRs
			{
				get { return _ShowLineNodes; }
				set
				{
					_ShowLineNodes = value;
					OnPropertyChanged(nameof(ShowLineNodesOrRelocateISRs));
					UpdateNodeList(true);
				}
			}

			public ProfilingReportViewMode ViewMode
			{
				get { return _ViewMode; }
				set
				{
					_ViewMode = value;
					OnPropertyChanged(nameof(ViewMode));
					OnPropertyChanged(nameof(FilterVisibility));
					UpdateNodeList(false);
				}
			}

			public string RootFunctionFilter
			{
				get { return _RootFunctionFilter; }
				set
				{
					if (value == _RootFunctionFilter)
						return;
					_RootFunctionFilter = value;
					OnPropertyChanged(nameof(RootFunctionFilter));
					UpdateNodeList(false);
				}
			}

			/// <summary>
			/// Line-level data when line nodes are shown, otherwise function-level data.
			/// </summary>
			CallTreeProfile.Reader EffectiveTree
			{
				get
				{
					if (_ShowLineNodes)
						return _File.LineLevelTree;
					else
						return _File.FunctionLevelTree;
				}
			}

			public bool ShowLongNames
			{
				get { return !_ShortenCppNames; }
				set
				{
					_ShortenCppNames = !value;
					UpdateNodeList(true);
				}
			}


			/// <summary>
			/// The selection is captured as a node stack read from the tree currently displayed.
			/// After a toggle, EffectiveTree already points at the new tree, but the selected
			/// node's index belongs to the old one. The stack is then replayed against the rebuilt
			/// list.
			/// </summary>
			void UpdateNodeList(bool reselectNode)
			{
				string[] selection = null;
				if (reselectNode)
				{
					CallTreeProfile.Reader.Node selectedNode = _TreeViewer.SelectedNode as CallTreeProfile.Reader.Node;
					if (selectedNode != null)
						selection = (_DisplayedTree ?? EffectiveTree).GetNodeStack(selectedNode.Index);
				}

				INodeFilter filter = null;
				// View modes other than these two get no filter.
				switch (_ViewMode)
				{
					case ProfilingReportViewMode.TreeFromMain:
						filter = new CallTreeProfile.MainFunctionListType();
						break;

					case ProfilingReportViewMode.AllFunctions:
						filter = new CallTreeProfile.FilteredListType() { FunctionFilter = _RootFunctionFilter };
						break;
				}

				var tree = EffectiveTree;
				_TreeViewer.SetNodeList(tree, _ShowLineNodes, false, filter, tree.HasNoInclusiveSamples, _ShortenCppNames);
				// Records which tree is shown, so the next reselection reads node indices from the
				// correct tree.
				_DisplayedTree = tree;

				if (selection != null)
					_TreeViewer.ExpandAndSelectNode(selection);
			}

			public event PropertyChangedEventHandler PropertyChanged;

			public bool HasInterruptHandlers
			{
				get;
			}

			[NotifyChanged]
			protected virtual void OnPropertyChanged(string propertyName)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}

			public void Dispose()
			{
				_TreeViewer.SortModeChanged -= OnSortModeChanged;
				_AnnotationSource?.Dispose();
				_MappingContext?.Dispose();
			}

			/// <summary>
			/// Rewrites a recorded source path to its local path through the project's directory
			/// mapping. Without a mapping context or mapping, the path is unchanged.
			/// </summary>
			public void MapPath(ref string sourceFile)
			{
				if (sourceFile == null)
					return;

				sourceFile = _MappingContext?.DirectoryMapping?.GDBSourcePathToLocalSourcePath(sourceFile, _MappingContext.CommandTransformer, true, false) ?? sourceFile;
			}

			/// <summary>
			/// Caches source file lines by path, ignoring case. A null entry marks a missing or
			/// unreadable file, so it is not read again.
			/// </summary>
			Dictionary<string, string[]> _FetchedFiles = new Dictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase);

			/// <summary>
			/// Returns the trimmed source line for a line node. It returns null when the report
			/// lacks source info, the file is unavailable, the index is out of range or the line is
			/// blank. The caller then keeps the cell's original text.
			/// </summary>
			public string FetchLineContents(AddressInfo info)
			{
				if (!_File.HasSourceInfo)
					return null;
				// Mapping happens before the cache lookup, so cache keys are local paths.
				MapPath(ref info.SourceFile);
				if (info.SourceFile.IsNullOrEmpty())
					return null;

				if (!_FetchedFiles.ContainsKey(info.SourceFile))
				{
					try
					{
						if (File.Exists(info.SourceFile))
							_FetchedFiles[info.SourceFile] = File.ReadAllLines(info.SourceFile);
						else
							_FetchedFiles[info.SourceFile] = null;
					}
					catch
					{
						_FetchedFiles[info.SourceFile] = null;
					}
				}

				var lines = _FetchedFiles[info.SourceFile];
				if (lines == null)
					return null;
				// LineNumber is used as a zero-based index, so 0 returns the file's first line.
				if (info.LineNumber < 0 || info.LineNumber >= lines.Length)
					return null;
				var ret = lines[info.LineNumber].Trim();
				if (ret == "")
					return null;
				return ret;
			}

			public class ProjectEntry
			{
				public string FullPath;
				public string ShortName;
				public override string ToString()
				{
					return ShortName;
				}
			}

			public void FormatTime(LanlaLix.GUI.FunctionTreeViewer.FormatTimeEventArgs e)
			{
				e.Text = _File.FormatTime(e.Value, e.Total, true);
			}

			/// <summary>
			/// Total time can be edited only when the report already has one.
			/// </summary>
			public bool CanSetTotalTime => _File.TotalTime != null;

			public long TotalTime
			{
				get
				{
					// Reads as 0 when the report has no total time.
					return _File.TotalTime.GetValueOrDefault();
				}
				set
				{
					// Setting a new total recomputes caller selector units and redraws the tree
					// and annotations. Errors are shown to the user.
					try
					{
						_File.TotalTime = value;
						_File.DetectCallerSelectorUnits();
						_TreeViewer.Invalidate();
						_AnnotationSource?.Invalidate();
					}
					catch (Exception ex)
					{
						MessageDialogs.HandleException(ex);
					}
				}
			}

			public List<FunctionTreeSortMode> AllSortModes { get; } = new List<FunctionTreeSortMode>();
		}

		public event FunctionTreeViewer.GoToLocationHandler GoToLocation;

		/// <summary>
		/// The source path is mapped to a local path before the event is passed on.
		/// </summary>
		private void TreeViewer_OnGoToLocation(FunctionTreeViewer sender, AddressInfo info)
		{
			Controller?.MapPath(ref info.SourceFile);
			GoToLocation?.Invoke(sender, info);
		}

		/// <summary>
		/// Replaces a line node's cell text with its source line. Any failure keeps the original
		/// text.
		/// </summary>
		private void TreeViewer_FilterCellText(object s, FunctionGrid.CellTextEventArgs e)
		{
			var line = e.Node?.Tag as ICallTreeNode;
			if (line != null && line.Type == CallTreeNodeType.Line)
			{
				try
				{
					e.Text = Controller?.FetchLineContents(line.Info) ?? e.Text;
				}
				catch
				{
				}
			}
		}

		private void TreeViewer_FormatTime(object s, FunctionTreeViewer.FormatTimeEventArgs e)
		{
			Controller?.FormatTime(e);
		}

		public void Dispose()
		{
			treeViewer?.Dispose();
			Controller?.Dispose();
		}

		/// <summary>
		/// Enter commits the typed total time. Non-numeric input makes long.Parse throw, and the
		/// error is shown to the user.
		/// </summary>
		private void TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			try
			{
				if (e.Key == System.Windows.Input.Key.Return)
					Controller.TotalTime = long.Parse((sender as TextBox).Text);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}
	}
}
