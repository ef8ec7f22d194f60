/*
 * Lists, for each loaded project, the report files found by the session's report locators, and
 * lets the user open or delete reports or start a new session for a selected project.
 * ReloadProjectList rebuilds the tree. For each project with a settings file, it asks every
 * locator for reports and an output directory, sorts the reports by file time, and adds a project
 * node that remembers those directories. OnProfilingReportCreated uses the remembered directories
 * to attach a new report to its project, and falls back to a full reload. Selection is tracked in
 * two ways: SelectedNode drives the start commands and CanDeleteReport, while the list box
 * multi-selection is preferred when deleting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Dravidor;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF;
using VelmeNex.WPF.SmartTextEditors;
using GalleRio.GUI;
using VisualGDB.Add_In.Tool_Windows;
using VisualGDB.Backend;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Interaction logic for ProjectReportsToolControl.xaml
	/// </summary>
	public partial class ProjectReportsToolControl : UserControl, IWpfToolWindow
	{
		public ControllerImpl Controller { get; } = new ControllerImpl();
		public ProjectReportsToolControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Forwarded to the controller, so subscribers receive the title computed in
		/// ReloadProjectList.
		/// </summary>
		public event EventHandler<TitleChangedEventArgs> TitleChanged { add { Controller.TitleChanged += value; } remove { Controller.TitleChanged -= value; } }

		public void OnShownViaMenuCommand()
		{
			// The list is built only here and by the reload button; the other lifecycle hooks do
			// nothing.
			Controller.ReloadProjectList();
		}

		public void OnToolWindowActivating() { }

		public void OnToolWindowClosed() { }

		public void OnToolWindowVisibilityChanged(bool isVisible) { }

		public void OnWindowDisablingFromArbitraryThread() { }
		public void SetLoadInProgressStatus(bool loadInProgress) { }

		public class ControllerImpl : NotifyPropertyChangedImpl, ISelectionHost
		{
			public class NodeBase : GridNode
			{
				public NodeBase(string text, ProjectReportType icon) : base(text)
				{
					Icon = icon;
				}
				public ProjectReportType Icon { get; }
			}

			class ProjectNode : NodeBase
			{
				private HashSet<string> _Dirs;

				public ProjectNode(IProjectConfiguration p, ProjectReportFileInfo[] reports, HashSet<string> dirs) : base(p.DisplayName, DetermineIconType(p))
				{
					_Project = p;
					_Dirs = dirs;
					EnsureEnumerationStarted = false;
					// Children are added up front in the order given, which after sorting in
					// ReloadProjectList is oldest first.
					foreach (var r in reports)
						Nodes.Add(new ReportNode(r));
				}

				/// <summary>
				/// The icon depends on the output path suffix, ignoring case: "a.vgdbcmake" gives
				/// CMake, "a.vkrnlproj" gives Kernel, and anything else, including a null path,
				/// gives Project.
				/// </summary>
				static ProjectReportType DetermineIconType(IProjectConfiguration p)
				{
					var pf = p.OutputPath;
					if (pf?.EndsWith("vgdbcmake", StringComparison.CurrentCultureIgnoreCase) == true)
						return ProjectReportType.CMake;
					else if (pf?.EndsWith("vkrnlproj", StringComparison.CurrentCultureIgnoreCase) == true)
						return ProjectReportType.Kernel;
					else
						return ProjectReportType.Project;
				}

				public IProjectConfiguration Project => _Project;
				private IProjectConfiguration _Project;

				/// <summary>
				/// Only an exact match counts, so a subdirectory of an output directory is not
				/// covered; case is ignored because of the comparer set in ReloadProjectList.
				/// </summary>
				public bool CoversDirectory(string dir) => _Dirs.Contains(dir);
			}

			/// <summary>
			/// Set on each reload; the order of the locators decides which start command is
			/// StartCommand1 and which is StartCommand2.
			/// </summary>
			private IProjectReportLocator[] _Locators;

			class ReportNode : NodeBase
			{
				public readonly ProjectReportFileInfo Info;

				/// <summary>
				/// A report without a title is shown under its file name without extension.
				/// </summary>
				public ReportNode(ProjectReportFileInfo r) : base(r.Title ?? PathHelper.GetFileNameWithoutExtension(r.FullPath), r.Type)
				{
					Info = r;
				}

				public string FullPath => Info.FullPath;
			}

			public InputNodeTree Tree { get; }

			private NodeBase _SelectedNode;

			public NodeBase SelectedNode
			{
				get
				{
					return _SelectedNode;
				}
				// The dependent properties are computed from _SelectedNode, so each raises its own
				// change notification here.
				set
				{
					_SelectedNode = value;
					OnPropertyChanged(nameof(SelectedNode));
					OnPropertyChanged(nameof(CanDeleteReport));
					OnPropertyChanged(nameof(StartCommand1));
					OnPropertyChanged(nameof(StartCommand2));
				}
			}

			GridNode ISelectionHost.SelectedNode
			{
				get { return SelectedNode; }
				// Any selected node that is not a NodeBase becomes a null selection.
				set { SelectedNode = value as NodeBase; }
			}

			public IFilterController FilterController { get; }

			/// <summary>
			/// Non-null only while a project node is selected and the locator at that index exists;
			/// with one locator, StartCommand2 stays null.
			/// </summary>
			public IStartSessionCommand StartCommand1 => (_SelectedNode is ProjectNode) ? _Locators?.TryGet(0)?.StartCommand : null;
			public IStartSessionCommand StartCommand2 => (_SelectedNode is ProjectNode) ? _Locators?.TryGet(1)?.StartCommand : null;

			public bool CanDeleteReport => (_SelectedNode as ReportNode) != null;

			public ControllerImpl()
			{
				Tree = new InputNodeTree(this);
				// Nodes are shown or hidden by matching the name filter against their text.
				FilterController = new FilterController<NodeBase>(Tree, (NodeBase node, FilterControllerBase.NameFilter flt) => flt.Matches(node.Text) ? GridNode.FilterResult.Shown : GridNode.FilterResult.Hidden, null, true, null);
			}
			public void Reset()
			{
				Tree.Nodes.Clear();
			}

			public event EventHandler<TitleChangedEventArgs> TitleChanged;

			private string _Title;
			public void ReloadProjectList()
			{
				// The early returns below still leave the using block, so row updates are resumed.
				using (Tree.SuspendRowUpdates())
				{
					Tree.Nodes.Clear();
					// Clearing first means a missing registry or missing locators leaves an empty
					// list rather than stale nodes.
					if (HostHelpers.AppServices.ProjectRegistry == null)
						return;

					_Locators = HostHelpers.AppServices.Session.ReportLocators;
					if (_Locators.IsNullOrEmpty())
						return;

					// For example, kinds "profiling" and "coverage" give "profiling/coverage
					// reports", which becomes "Profiling/coverage reports"; TitleChanged fires
					// only when this differs from the last title.
					var title = string.Join("/", _Locators.ArraySelect(l => l.ReportKind)) + " reports";
					title = char.ToUpper(title[0]) + title.Substring(1);

					if (title != _Title)
					{
						_Title = title;
						TitleChanged?.Invoke(this, new TitleChangedEventArgs() { NewText = title });
					}

					try
					{
						// Each project has its own catch so that one failing project does not hide
						// the others; the outer catch covers failures of the enumeration itself.
						foreach (IProjectConfiguration p in HostHelpers.AppServices.ProjectRegistry.ProjectCollection.GetProjects(false))
						{
							try
							{
								var psfi = p.GetSettingsFile(null);
								if (!psfi.SettingsFileExists)
									continue;
								if (psfi.SettingsFile.EndsWith("vkrnlrelease", StringComparison.InvariantCultureIgnoreCase))
									continue;	//Do not even try reading those kernel releases - they have no reports and might be damaged in addition

								List<ProjectReportFileInfo> reps = null;
								// Holds full output paths and ignores case;
								// OnProfilingReportCreated later matches new report directories
								// against it.
								var knownOut = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
								foreach (var l in _Locators)
								{
									try
									{
										// A locator that returns null adds nothing, and one that
										// throws is skipped without affecting the other locators.
										var any = l.GetReportsForProject(p, out var outputDir);
										if (any == null)
											continue;
										if (outputDir != null)
											knownOut.Add(System.IO.Path.GetFullPath(outputDir));
										if (reps == null)
											reps = new List<ProjectReportFileInfo>();
										reps.AddRange(any);
									}
									catch { }
								}

								// A project is listed only if at least one locator returned a
								// list, even an empty one.
								if (reps == null)
									continue;

								// Ascending by last write time, so the oldest report comes first.
								reps.Sort((a, b) => FileHelper.GetLastWriteTimeOrDefault(a.FullPath).CompareTo(FileHelper.GetLastWriteTimeOrDefault(b.FullPath)));
								Tree.Nodes.Add(new ProjectNode(p, reps.ToArray(), knownOut));
							}
							catch { }
						}
					}
					catch { }
				}
			}

			public void OnProfilingReportCreated(ProjectReportFileInfo report)
			{
				try
				{
					// Normalized with GetFullPath so it has the same form as the directories
					// stored by ReloadProjectList.
					string dir = System.IO.Path.GetFullPath(System.IO.Path.GetDirectoryName(report.FullPath));
					foreach (var root in Tree.Nodes.OfType<ProjectNode>())
					{
						if (root.CoversDirectory(dir))
						{
							root.Nodes.Add(new ReportNode(report));
							return;
						}
					}

					// No listed project owns the directory, so the whole list is rebuilt to pick
					// up the report.
					ReloadProjectList();
				}
				catch { }
			}

			public void DeleteSelectedNode()
			{
				// The list box multi-selection wins; the single SelectedNode is used only when no
				// report is multi-selected.
				ReportNode[] targets = _SelectedReports?.WhereNotNullArray();
				if (targets.IsNullOrEmpty())
					if (SelectedNode is ReportNode s)
						targets = new ReportNode[] { s };

				if (targets.IsNullOrEmpty())
					return;

				// A single file is confirmed by its full path, and several files by a count.
				if(targets.Length == 1)
				{
					if (!MessageDialogs.AskYesNo("Delete " + PathHelper.BreakIntoLines(targets[0].FullPath) + "?"))
						return;
				}
				else if (!MessageDialogs.AskYesNo($"Delete {targets.Length} selected reports?"))
					return;

				var errors = new List<Exception>();
				foreach(var t in targets)
				{
					var srcPath = t?.Info.FullPath;
					try
					{
						// The registry is told about this path before the file is removed.
						HostHelpers.AppServices.ProjectRegistry?.IgnoreFileChange(srcPath, false);
						File.Delete(srcPath);
						// The node leaves the tree only if the delete did not throw.
						t.Parent?.Nodes?.Remove(t);
					}
					catch(Exception ex)
					{
						Logger.Log2.LogException(ex, "failed to delete " + srcPath);
						errors.Add(ex);
					}
				}

				// A single failure is shown in full, while several failures get one summary
				// message and are logged one by one above.
				if(errors.Count == 1)
				{
					MessageDialogs.HandleException(errors[0]);
					return;
				}
				else if(errors.Count > 0)
					MessageDialogs.ShowError("Failed to delete some files. Check the VisualKernel Diagnostics Console for details.");
			}

			internal void OpenCurrentReport()
			{
				var path = (SelectedNode as ReportNode)?.FullPath;
				try
				{
					// A selection that is not a report, or a file that no longer exists, does
					// nothing.
					if(path != null && File.Exists(path))
						HostHelpers.AppServices.ProjectRegistry?.OpenFile(path, -1, -1, ExportFlags.None);
				}
				catch(Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}

			private ReportNode[] _SelectedReports;

			public void ExecuteStartCommand(IStartSessionCommand cmd)
			{
				// Nothing runs unless a project node is selected.
				if (SelectedNode is ProjectNode pr)
					cmd.Run(pr.Project);
			}

			internal void OnItemsSelected(IList selectedItems)
			{
				_SelectedReports = selectedItems.OfType<ReportNode>().ToArray();
			}
		}

		private void ReloadReports_Click(object sender, RoutedEventArgs e)
		{
			Controller.ReloadProjectList();
		}

		private void Items_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
				Controller.DeleteSelectedNode();
		}

		private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			MessageDialogs.TryInvoke(Controller.OpenCurrentReport, false);
		}

		private void DeleteReport_Click(object sender, RoutedEventArgs e)
		{
			Controller.DeleteSelectedNode();
		}

		private void StartCommand_Click(object sender, RoutedEventArgs e)
		{
			// Each start button takes its command from its DataContext, and exceptions from
			// running it are shown to the user.
			if ((sender as FrameworkElement)?.DataContext is IStartSessionCommand cmd)
			{
				try
				{
					Controller.ExecuteStartCommand(cmd);
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}
		}

		private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Passes on the list box's full multi-selection, which DeleteSelectedNode prefers.
			Controller?.OnItemsSelected((sender as ListBox).SelectedItems);
		}
	}
}
