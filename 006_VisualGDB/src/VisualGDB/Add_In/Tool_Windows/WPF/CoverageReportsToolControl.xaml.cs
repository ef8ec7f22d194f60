/*
 * Shows code coverage reports for a chosen project in a tool window and paints coverage over the
 * source lines in the editor. The UserControl holds a ControllerImpl as its DataContext and passes
 * toolbar, list and combo-box events to it, while a 500 ms DispatcherTimer polls the controller
 * for new report files. The controller lists the .scovreport files in the project's report
 * directory, opens the selected one in a CoverageReportReader, and builds a Highlighter for that
 * reader. The Highlighter registers with the editor's annotation manager, serves per-line colour
 * bars and per-function labels, and must be disposed before it is replaced so that it detaches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using VelmeNex.WPF.Basics;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.WPF.Adornments;
using ZalmeZa;
using GalleRio.GUI;
using VisualGDB.Backend;
using VisualGDB.Backend.LinuxProfiler;
using VisualGDB.Backend.Annotations.Public;
using GalleRio;
using VisualGDB.Backend.Subsystems.Debugging;
using MeldeTia.Tools;
using Path = System.IO.Path;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	public partial class CoverageReportsToolControl : UserControl, IWpfToolWindow
	{
		/// <summary>
		/// Shared with bindings as the DataContext; all UI handlers below only forward to it.
		/// </summary>
		public readonly ControllerImpl Controller;
		private DispatcherTimer _Timer;

#region Startup of "rich" UI with coverage reports and toolbar
		public CoverageReportsToolControl()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl();
			// Polling stays off until one of the activation methods below enables it.
			_Timer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(500) };
			_Timer.Tick += _Timer_Tick;
		}

		/// <summary>
		/// Runs on the UI thread, because a DispatcherTimer ticks on the dispatcher it was created
		/// on, so the controller can raise binding notifications directly.
		/// </summary>
		void _Timer_Tick(object sender, EventArgs e)
		{
			Controller.CheckForNewReports();
		}

		public void Initialize(IProjectWithReports startupProject)
		{
			Controller.SetStartupProject(startupProject);
			_Timer.IsEnabled = true;
		}

		public void OnShownViaMenuCommand()
		{
			_Timer.IsEnabled = true;
		}

		public void OnToolWindowActivating()
		{
			_Timer.IsEnabled = true;
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;
		/// <summary>
		/// May be called off the UI thread, so the timer and highlighter are only touched inside a
		/// posted dispatcher action; this stops polling and removes editor colouring until the
		/// window is activated again.
		/// </summary>
		public void OnWindowDisablingFromArbitraryThread()
		{
			HostHelpers.TryPostToDispatcher(new Action(() =>
			{
				_Timer.IsEnabled = false;
				Controller.RemoveHighlighter();
			}));
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
		}
#endregion

#region Executed via GUI interactions with the toolbox
		private void ComboBox_DropDownOpened(object sender, EventArgs e)
		{
			Controller.UpdateProjectList();
		}

		/// <summary>
		/// The button sits in the error-report template, so its DataContext is the
		/// ErrorReportObject and the click runs that report's LinkAction; a report without a link
		/// does nothing.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			(((sender as FrameworkElement)?.DataContext as ControllerImpl.ErrorReportObject)?.LinkAction)?.Invoke();
		}

		private void RefreshReports_Click(object sender, RoutedEventArgs e)
		{
			Controller.RefreshReports();
		}
		#endregion

		/// <summary>
		/// Called by the combo box's per-item delete button; items that are not ReportFile values
		/// are ignored.
		/// </summary>
		private void AdvancedComboBox_CustomDeleteHandler(object obj)
		{
			if (obj is ControllerImpl.ReportFile)
				Controller.DeleteReport((ControllerImpl.ReportFile)obj);
		}

		/// <summary>
		/// The double-clicked element's DataContext is the list row, so clicks outside a
		/// FunctionEntry row are ignored; the entry's declaring line goes to GoTo, which makes it
		/// one-based.
		/// </summary>
		private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			var item = ((e.OriginalSource as FrameworkElement)?.DataContext) as CoverageReportReader.FunctionEntry;
			if (item != null)
				Controller.GoTo(item.DeclaringFile, item.DeclaringLine);
		}

		public void ShowReport(string reportFile, string projectSettingsFile)
		{
			Controller.ShowReport(reportFile, projectSettingsFile);
		}

		/// <summary>
		/// The sort key is the property path of the column's DisplayMemberBinding, so columns with
		/// templates instead of a simple Binding cannot be sorted.
		/// </summary>
		private void ListView_HeaderClick(object sender, RoutedEventArgs e)
		{
			var hdr = (e.OriginalSource as GridViewColumnHeader)?.Column;
			if (hdr == null)
				return;

			string path = ((hdr.DisplayMemberBinding as Binding)?.Path?.Path);
			if (path == null)
				return;

			Controller.SortBy(path);
		}

		private void HideFiles_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The menu item's parent is the ContextMenu, whose PlacementTarget is the list
				// view it was opened on; both lookups throw so the failure is shown in a dialog.
				var lv = ((((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget) as ListView) ?? throw new Exception("Failed to locate the list view");
				var entry = lv.SelectedItem as CoverageReportReader.FunctionEntry ?? throw new Exception("No function selected");
				Controller.MarkDirectoryAsSystem(entry);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		public void OnToolWindowClosed()
		{
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		/// <summary>
		/// Registers itself with the code annotation manager on construction and detaches on
		/// Dispose, giving the editor line colours and function labels from one coverage reader.
		/// </summary>
		public class Highlighter : IAnnotationSource, IAnnotationChangeNotifier, IOverLineAnnotationProvider, IDisposable
		{
			ICoverageReader _Reader;
			/// <summary>
			/// Cache of per-file line data keyed by the editor's path, compared ignoring case; null
			/// values are cached too, so a file with no match is looked up only once.
			/// </summary>
			Dictionary<string, CoverageReportReader.LineEntry[]> _LineAnnotations = new Dictionary<string, CoverageReportReader.LineEntry[]>(StringComparer.InvariantCultureIgnoreCase);
			public Highlighter(ICoverageReader reader)
			{
				_Reader = reader;
				(HostHelpers.AppServices.ProjectRegistry?.GetLanguageService()?.CodeAnnotationManager as IEditableItem)?.Attach(this);
			}
			public DisplayMode GetMode(string sourceFile)
			{
				return DisplayMode.Default;
			}
			public event Action OverLineAnnotationsChanged;
			public event Action AnnotationsChanged;

			public void Dispose()
			{
				(HostHelpers.AppServices.ProjectRegistry?.GetLanguageService()?.CodeAnnotationManager as IEditableItem)?.Detach(this);
			}

			/// <summary>
			/// Label for a line that declares exactly one function; clicking it lets a clickable
			/// entry handle the click, otherwise a no-data command is invoked.
			/// </summary>
			class BasicFunctionAnnotation : ICodeAnnotation
			{
				CoverageReportReader.IFunctionEntry _Function;
				public BasicFunctionAnnotation(CoverageReportReader.IFunctionEntry functionEntry)
				{
					_Function = functionEntry;
				}

				public object TypeKey => typeof(BasicFunctionAnnotation);

				public int InTypePriority => 10;

				public int SortOrder => 100;

				public double InitialHeight => 13;

				public FrameworkElement CreateInstance()
				{
					var ctl = new CodeAnnotationLabel
					{
						DataContext = _Function,
					};
					ctl.SetBinding(CodeAnnotationLabel.LabelProperty, "Summary");
					ctl.Clicked += () =>
					{
						if (_Function is CoverageReportReader.IClickableFunctionEntry)
							(_Function as CoverageReportReader.IClickableFunctionEntry).HandleClick();
						else
							HostHelpers.AppServices.ProjectRegistry.InvokeCommand(AnnotationCommandIds.NoData);
					};
					return ctl;
				}
			}

			/// <summary>
			/// Label for a line that declares several functions, such as template instantiations;
			/// it listens to each entry that raises PropertyChanged so the count refreshes when a
			/// CallCount changes.
			/// </summary>
			class MultiFunctionAnnotation : NotifyPropertyChangedImpl, ICodeAnnotation 
			{
				CoverageReportReader.IFunctionEntry[] _Functions;
				public MultiFunctionAnnotation(CoverageReportReader.IFunctionEntry[] functions)
				{
					_Functions = functions;
					foreach (INotifyPropertyChanged f in functions.OfType<INotifyPropertyChanged>())
						f.PropertyChanged += Func_PropertyChanged;
				}

				private void Func_PropertyChanged(object sender, PropertyChangedEventArgs e)
				{
					if (e.PropertyName == nameof(CoverageReportReader.FunctionEntry.CallCount))
						OnPropertyChanged(nameof(Label));
				}

				public object TypeKey => typeof(BasicFunctionAnnotation);

				public int InTypePriority => 10;

				public int SortOrder => 100;

				public double InitialHeight => 13;

				/// <summary>
				/// Counts entries with a non-zero CallCount, e.g. three entries of which two ran
				/// give "2/3 variants covered".
				/// </summary>
				public string Label => $"{_Functions.Count((f) => f.CallCount != 0)}/{_Functions.Length} variants covered";
				
				public FrameworkElement CreateInstance()
				{
					var ctl = new CodeAnnotationLabel
					{
						PopupContent = new CoveredFunctionListViewControl { DataContext = _Functions },
						DataContext = this,
					};
					ctl.SetBinding(CodeAnnotationLabel.LabelProperty, nameof(Label));
					return ctl;
				}
			}

			/// <summary>
			/// Walks the cached lines and adds one record per line with declared functions, at the
			/// line's indentation column; the line index i is zero-based, matching the line array.
			/// </summary>
			public CodeAnnotationSet GetAllAnnotationsForSourceFile(string filePath)
			{
				var lines = GetLinesForFile(filePath);
				if (lines == null)
					return new CodeAnnotationSet();

				var ann = new List<CodeAnnotationRecord>();

				for (int i = 0; i < lines.Length; i++)
				{
					var l = lines[i];
					if (l.DeclaredFunctions?.Length > 0)
					{
						// Compiler-generated global and static initializer functions are dropped,
						// and a line left with none gets no annotation.
						var filtered = l.DeclaredFunctions.Where((f) => !IsGlobalInitFunction(f.Name)).ToArray();
						if (filtered.Length > 0)
						{
							if (filtered.Length == 1)
								ann.Add(new CodeAnnotationRecord { Location = new SourceCoordinates(i, l.PrefixLength), Annotation = new BasicFunctionAnnotation(filtered[0]) });
							else
								ann.Add(new CodeAnnotationRecord { Location = new SourceCoordinates(i, l.PrefixLength), Annotation = new MultiFunctionAnnotation(filtered) });
						}
					}
				}
				return new CodeAnnotationSet { Records = ann.ToArray() };
			}

			bool IsGlobalInitFunction(string name)
			{
				return name.StartsWith("_GLOBAL__") || name.StartsWith("__static_initialization_and_destruction_");
			}

			static ColorToSolidColorBrushValueConverter _Converter = new ColorToSolidColorBrushValueConverter();

			/// <summary>
			/// Only the first line of the requested range is checked: a dynamic line gets a bound
			/// adornment, a negative run count gets none, zero runs gets the uncovered colour and
			/// any positive count the covered colour.
			/// </summary>
			public OverLineAdornment GetOverLineAdornmentForFirstMatchingLine(string filePath, int firstLine, int lastLine)
			{
				var lines = GetLinesForFile(filePath);
				if (lines == null)
					return null;
				if (firstLine < 0 || firstLine >= lines.Length)
					return null;
				
				if (lines[firstLine].OptionalDynamicLine != null)
					return MakeDynamicOverLineAdornment(lines[firstLine].OptionalDynamicLine, $"{filePath}:{firstLine + 1}");

				if (lines[firstLine].Runs < 0)
					return null;

				return new OverLineAdornment
				{
					OverLineControl = new Rectangle
					{
						Fill = new SolidColorBrush { Color = lines[firstLine].Runs == 0 ? ColorPalette.Uncovered : ColorPalette.Covered },
					},
				};
			}

			/// <summary>
			/// The rectangle's Fill is bound to the line's Color through the converter, so the
			/// colour follows the dynamic line without rebuilding the adornment.
			/// </summary>
			public static OverLineAdornment MakeDynamicOverLineAdornment(CoverageReportReader.IDynamicHighlightedLine dynamicLine, string hint = null)
			{
				var rect = new Rectangle { DataContext = dynamicLine };
				rect.SetBinding(Shape.FillProperty, new Binding("Color") { Converter = _Converter });
				Logger.Verbose.Debug($"Created a dynamic highlighting adornment for {hint} with color {rect.Fill}");
				// Marks the line visible when the adornment is created, and the removal callback
				// marks it hidden, so the dynamic line can tell whether it is on screen.
				dynamicLine.OnLineShownOrHidden(true);

				return new OverLineAdornment
				{
					OverLineControl = rect,
					RemovedCallback = (el, type) =>
					{
						dynamicLine.OnLineShownOrHidden(false);
					}
				};
			}

			/// <summary>
			/// Resolves an editor path to the report's line array: candidates come from the reader,
			/// are narrowed to the same file name, and when several remain the one with the same
			/// full path is chosen, ignoring case.
			/// </summary>
			CoverageReportReader.LineEntry[] GetLinesForFile(string path)
			{
				CoverageReportReader.LineEntry[] arr;
				if (_LineAnnotations.TryGetValue(path, out arr))
					return arr;

				try
				{
					var fn = Path.GetFileName(path).ToLower();
					var fullPath = Path.GetFullPath(path).ToLower();
					var roughMatches = _Reader.GetFunctionsInPotentiallyMatchingFiles(path)?.Where(f => f.FilePath != null && Path.GetFileName(f.FilePath).ToLower() == fn)?.ToArray();
					if(roughMatches == null || roughMatches.Length == 0)
						return _LineAnnotations[path] = null;

					CoverageReportReader.LineEntry[] lines = null;
					if(roughMatches.Length == 1)
						_LineAnnotations[path] = lines = roughMatches[0].Lines;
					else
						_LineAnnotations[path] = lines = roughMatches.FirstOrDefault((r) => Path.GetFullPath(r.FilePath).ToLower() == fullPath).Lines;

					if(lines != null)
					{
						try
						{
							// Reads the source only to measure indentation, e.g. "    x++;" has
							// length 8, trimmed length 4, giving PrefixLength 4; lines beyond the
							// end of the file keep their value, and a read failure leaves all of
							// them unchanged.
							var allLines = File.ReadAllLines(path);
							for (int j=0; j < lines.Length; j++)
							{
								if (j < allLines.Length)
									lines[j].PrefixLength = allLines[j].Length - allLines[j].TrimStart().Length;
							}
						}
						catch
						{
						}
					}
					return lines;
				}
				catch(Exception ex)
				{
					Logger.Default.HandleException(ex, $"failed to load code coverage data for {path}");
					return null;
				}
			}
		}

		/// <summary>
		/// Used by dynamic adornments; any value that is not a Color gives null, which leaves the
		/// shape unfilled.
		/// </summary>
		public class ColorToSolidColorBrushValueConverter : IValueConverter
		{
			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				if (value == null)
					return null;

				if (value is Color)
				{
					Color color = (Color)value;
					return new SolidColorBrush(color);
				}
				return null;
			}

			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				throw new NotSupportedException();
			}
		}

		public interface IProjectWithReports
		{
			string Name { get; }
			IProjectConfiguration Project { get; }
			string GetCoverageReportDirectory();
			VisualGDBProjectSettings2 Settings { get; }
		}

		/// <summary>
		/// Binding model of the tool window: the project list, the report list of the selected
		/// project, the open report reader and an optional error panel.
		/// </summary>
		public class ControllerImpl : INotifyPropertyChanged
		{
			public event PropertyChangedEventHandler PropertyChanged;

			/// <summary>
			/// Holds one report path; its ToString gives the file name without extension for the
			/// combo box, and default(ReportFile) with a null Path means no report.
			/// </summary>
			public struct ReportFile
			{
				readonly string _Path;

				public ReportFile(string path)
				{
					_Path = path;
				}

				public string Path => _Path;
				public override string ToString() => System.IO.Path.GetFileNameWithoutExtension(Path);
			}

			public class ErrorReportObject
			{
				public Action LinkAction;
				public string Header { get; set; }
				public string Details { get; set; }
				public string LinkText { get; set; }
			}

			public IProjectWithReports[] ProjectList { get; private set; }
			
			bool _LoadedAllProjects;
			IProjectWithReports _StartupProject;
			/// <summary>
			/// Resets the list to just this project so that UpdateProjectList loads all solution
			/// projects again on the next drop-down; assigning SelectedProject also refreshes the
			/// reports.
			/// </summary>
			public void SetStartupProject(IProjectWithReports startupProject)
			{
				_LoadedAllProjects = false;
				_StartupProject = startupProject;
				ProjectList = new IProjectWithReports[] { startupProject };
				OnPropertyChanged(nameof(ProjectList));
				SelectedProject = startupProject;
			}


			public ReportFile[] ReportFiles { get; private set; }
			public ErrorReportObject ErrorReport { get; private set; }

			IProjectWithReports _SelectedProject;
			public IProjectWithReports SelectedProject
			{
				get => _SelectedProject;
				// Ignored while a list is being replaced, because the bound combo box may push a
				// stale or null selection then; the caller restores the selection afterwards.
				set
				{
					if (_ListUpdateInProgress > 0)
						return;

					_SelectedProject = value;
					OnPropertyChanged(nameof(SelectedProject));

					RefreshReports();
				}
			}

			/// <summary>
			/// Rebuilds ReportFiles from disk and sets the error panel when there are none, then
			/// reassigns the earlier report, which reopens its reader or clears it if that path is
			/// gone.
			/// </summary>
			public void RefreshReports()
			{
				var previousReport = SelectedReport;

				try
				{
					// Raising the guard blocks selection setters while the list changes; the
					// finally clause lowers it even if listing throws.
					_ListUpdateInProgress++;
					var dir = _SelectedProject?.GetCoverageReportDirectory();
					if (dir != null && Directory.Exists(dir))
						ReportFiles = Directory.GetFiles(dir, "*.scovreport").Select(d => new ReportFile(d)).ToArray();
					else
						ReportFiles = null;

					OnPropertyChanged(nameof(ReportFiles));
					if ((ReportFiles?.Length ?? 0) == 0)
					{
						// Copied so the link action keeps this project even if the selection
						// changes later.
						var project = _SelectedProject;
						if (_SelectedProject == null)
							ErrorReport = new ErrorReportObject
							{
								Header = "No project selected",
								Details = "Please select a project to view the associated coverage reports"
							};
						else
							ErrorReport = new ErrorReportObject
							{
								Header = "No reports found",
								Details = $"Could not find any coverage reports in {dir}. Enable code coverage via VisualKernel Project Properties and run a debug session to collect code coverage statistics.",
								LinkText = "Configure code coverage settings...",
								LinkAction = () => OpenProjectProperties(project),
							};
					}
					else
						ErrorReport = null;
					OnPropertyChanged(nameof(ErrorReport));
				}
				catch (Exception ex)
				{
					ErrorReport = new ErrorReportObject { Header = "Failed to list coverage reports", Details = ex.Message };
				}
				finally
				{
					_ListUpdateInProgress--;
				}

				SelectedReport = previousReport;

			}

			void OpenProjectProperties(IProjectWithReports value)
			{
				try
				{
					// Sets the preferred properties page before opening the dialog, so it opens on
					// the coverage settings.
					VisualGDB.Common_GUI.CommonGUIPreferences.Instance.LastSelectedPageName = "Code Coverage";
					HostHelpers.AppServices.ProjectRegistry.ExecuteProjectProperties(value.Project.OutputPath);
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}

			VisualGDB.Backend.LinuxProfiler.CoverageReportReader _ActiveReportReader;
			ReportFile _SelectedReport;
			public ReportFile SelectedReport
			{
				get => _SelectedReport;
				// Each change disposes the old reader and opens the new file only if it exists, so
				// a null or deleted path leaves no active reader.
				set
				{
					if (_ListUpdateInProgress > 0)
						return;

					_SelectedReport = value;
					OnPropertyChanged(nameof(SelectedReport));
					try
					{
						_ActiveReportReader?.Dispose();
						_ActiveReportReader = null;
						if(value.Path != null && File.Exists(value.Path))
							_ActiveReportReader = new CoverageReportReader(value.Path, SelectedProject?.Settings);
						else
							_ActiveReportReader = null;
						
						OnPropertyChanged(nameof(ActiveReportReader));
						// Filter is stored on the reader, so its binding has to be refreshed
						// whenever the reader is replaced.
						OnPropertyChanged(nameof(Filter));
						UpdateHighlighter();

						if(ActiveReportReader != null)
						{
							// A report with no functions together with a .log file of the same
							// name, e.g. run1.scovreport and run1.log, is shown as a failed
							// generation with a link to that log.
							if(ActiveReportReader.AllFunctions.Count == 0 && File.Exists(Path.ChangeExtension(value.Path, "log")))
								ErrorReport = new ErrorReportObject
								{
									Header = "Failed to create profiling report",
									Details = "VisualKernel failed to create a coverage report using gcov",
									LinkText = "View the code coverage log for more details on the problem",
									LinkAction = () => HostHelpers.AppServices.ProjectRegistry.OpenFile(Path.ChangeExtension(value.Path, "log"), -1, -1, ExportFlags.ForceTextEditor),
								};
							else
								ErrorReport = null;
							OnPropertyChanged(nameof(ErrorReport));
						}
					}
					catch (Exception ex)
					{
						MessageDialogs.HandleException(ex);
					}
				}
			}

			public string Filter
			{
				get => _ActiveReportReader?.Filter;
				set { if (_ActiveReportReader != null) _ActiveReportReader.Filter = value; }
			}

			public CoverageReportReader ActiveReportReader => _ActiveReportReader;
			/// <summary>
			/// Stored in the application settings and saved on every change; toggling it rebuilds
			/// or removes the editor highlighter.
			/// </summary>
			public bool ShowCoverageInCode
			{
				get => HostHelpers.AppServices.AppSettings.Common.Profiling.HighlightCodeCoverage;
				set
				{
					HostHelpers.AppServices.AppSettings.Common.Profiling.HighlightCodeCoverage = value;
					HostHelpers.AppServices.AppSettings.Save();
					OnPropertyChanged(nameof(ShowCoverageInCode));

					UpdateHighlighter();
				}
			}

			Highlighter _Highlighter;

			/// <summary>
			/// The old highlighter is disposed first so it detaches from the annotation manager
			/// before a new one attaches; none is made when no report is open or highlighting is
			/// off.
			/// </summary>
			private void UpdateHighlighter()
			{
				var curReader = ActiveReportReader;
				_Highlighter?.Dispose();
				_Highlighter = null;

				if (curReader != null && ShowCoverageInCode)
					_Highlighter = new Highlighter(curReader);
			}

			void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}

			int _ListUpdateInProgress;

			/// <summary>
			/// Runs only once after each SetStartupProject; the solution projects are wrapped, and
			/// the entry with the startup project's name is replaced by the startup object itself
			/// so the current selection still matches by reference.
			/// </summary>
			public void UpdateProjectList()
			{
				if (_LoadedAllProjects)
					return;
				var allProjects = HostHelpers.AppServices.ProjectRegistry.ProjectCollection.GetProjects(false).Select((p) => new SolutionProjectWithCoverage(p) as IProjectWithReports).ToArray();
				if(_StartupProject != null)
				{
					bool found = false;
					for (int i = 0; i < allProjects.Length; i++)
						if (allProjects[i].Name == _StartupProject.Name)
						{
							allProjects[i] = _StartupProject;
							found = true;
						}
					if (!found)
						allProjects = allProjects.AppendSlow(_StartupProject).ToArray();
				}

				IProjectWithReports curSelectedProject = _SelectedProject;
				try
				{
					_ListUpdateInProgress++;
					ProjectList = allProjects;
					OnPropertyChanged(nameof(ProjectList));
				}
				finally
				{
					_ListUpdateInProgress--;
				}
				// Reassigning after the guard restores the selection the combo box may have
				// cleared and refreshes its reports.
				SelectedProject = curSelectedProject;
				_LoadedAllProjects = true;
			}

			public void DeleteReport(ReportFile rf)
			{
				if (MessageDialogs.AskYesNo("Delete " + rf.Path + "?"))
				{
					try
					{
						// The active report is closed first so its reader is disposed before the
						// file is deleted.
						if (SelectedReport.Path == rf.Path)
							SelectedReport = default(ReportFile);									
						File.Delete(rf.Path);
						RefreshReports();
					}
					catch (Exception ex)
					{
						MessageDialogs.HandleException(ex);
					}
				}

			}

			/// <summary>
			/// declaringLine is zero-based, so it is increased by one for the editor; -1 leaves the
			/// column unset.
			/// </summary>
			public void GoTo(string declaringFile, int declaringLine)
			{
				try
				{
					if (File.Exists(declaringFile))
						HostHelpers.AppServices.ProjectRegistry.OpenFile(Path.GetFullPath(declaringFile), declaringLine + 1, -1, ExportFlags.ForceTextEditor);
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}

			/// <summary>
			/// Opens a given report file: when no project is found for the settings file, or its
			/// display name differs from the selected one, a synthetic project rooted at the
			/// report's folder becomes the startup project.
			/// </summary>
			public void ShowReport(string reportFile, string projectSettingsFile)
			{
				try
				{
					var cur = HostHelpers.AppServices.ProjectRegistry.FindProjectBySettingsFile(projectSettingsFile);
					if(SelectedProject?.Name != cur?.DisplayName || cur == null)
						SetStartupProject(new SyntheticProject(reportFile, projectSettingsFile));
					else					
						RefreshReports();

					// Matching ignores case; when the file is not in the listing it is added to
					// the list by hand so it can still be selected.
					ReportFile report = ReportFiles?.FirstOrDefault((r) => r.Path.ToLower() == reportFile.ToLower()) ?? default(ReportFile);
					ErrorReport = null;
					if (report.Path != null)
					{
						// A maximum of zero or less turns cleanup off; otherwise old reports are
						// deleted while the shown one is kept.
						var max = HostHelpers.AppServices.AppSettings.Common.Profiling.MaxCoverageReports;
						if (max > 0 && ReportFiles.Length > max)						
							CleanupReports(max, report);
						SelectedReport = report;
					}
					else
					{
						report = new ReportFile(reportFile);
						ReportFiles = ReportFiles.AppendSlow(report).ToArray();
						SelectedReport = report;
					}

					OnPropertyChanged(nameof(ErrorReport));
					OnPropertyChanged(nameof(ReportFiles));
				}
				catch
				{
					//Just continue executing - reports may not exist
				}
			}

			/// <summary>
			/// Keeps the newest maxReports files, counting foundFile as the newest whatever its
			/// time. Example: max 3, five files, foundFile third newest: it moves to the front and
			/// the two oldest others are deleted.
			/// </summary>
			private void CleanupReports(int maxReports, ReportFile foundFile)
			{
				try
				{
					var files = ReportFiles.ToList();
					files.Sort((a, b) => File.GetLastWriteTime(b.Path).CompareTo(File.GetLastWriteTime(a.Path)));
					var index = files.IndexOf(foundFile);
					if (index == -1)
						return;

					if(index != 0)
					{
						files.RemoveAt(index);
						files.Insert(0, foundFile);
					}

					ReportFile previousReportToBeUnloaded = default(ReportFile);
					// The selection is cleared before deleting so no reader is left on a file that
					// may be removed; callers reselect afterwards.
					SelectedReport = previousReportToBeUnloaded;
					bool changed = false;
					while (files.Count > maxReports)
					{
						var curReport = files[files.Count - 1];						
						File.Delete(curReport.Path);
						files.RemoveAt(files.Count - 1);
						changed = true;
					}

					if (changed)
						RefreshReports();
				}
				catch (Exception ex)
				{
					Logger.Log2.HandleException(ex, "failed to cleanup old coverage reports");
				}
			}

			/// <summary>
			/// Called by the timer: files on disk that are missing from ReportFiles count as new,
			/// ReportFile values being compared by path with case. The newest is opened once as a
			/// test, and if that throws the whole check is dropped; since the list is not refreshed
			/// the file stays new and is tried on the next tick.
			/// </summary>
			public void CheckForNewReports()
			{
				try
				{
					var dir = _SelectedProject?.GetCoverageReportDirectory();
					if (dir != null && Directory.Exists(dir))
					{
						var newReports = Directory.GetFiles(dir, "*.scovreport").Select(d => new ReportFile(d)).ToArray();
						var newReportFiles = newReports.Except(ReportFiles ?? new ReportFile[0]).ToList();
						newReportFiles.Sort((a, b) => File.GetLastWriteTime(b.Path).CompareTo(File.GetLastWriteTime(a.Path)));
						if (newReportFiles.Count > 0)
						{
							var firstReportFile = newReportFiles[0];
							using (new CoverageReportReader(firstReportFile.Path, null))
							{
							} //Check for exceptions
							
							RefreshReports();
							var lastFile = newReportFiles[0];
							// The newest new report is selected, and again after cleanup, because
							// CleanupReports clears the selection.
							SelectedReport = lastFile;
							if (lastFile.Path != null && HostHelpers.AppServices.AppSettings.Common.Profiling.DeleteOldCoverageReportsDuringBackgroundChecks)
							{
								var max = HostHelpers.AppServices.AppSettings.Common.Profiling.MaxCoverageReports;
								if (max > 0 && ReportFiles.Length > max)
									CleanupReports(max, lastFile);
								SelectedReport = lastFile;
							}
						}
					}
				}
				catch
				{

				}
			}

			string _SortMode;
			bool _ReverseOrder;
			/// <summary>
			/// Clicking the same column again flips the order; switching columns keeps the current
			/// direction, e.g. Name, Name, CallCount sorts CallCount in reverse.
			/// </summary>
			public void SortBy(string fieldName)
			{
				if (_SortMode == fieldName)
					_ReverseOrder = !_ReverseOrder;
				_SortMode = fieldName;
				ActiveReportReader?.SortBy(fieldName, _ReverseOrder);
			}

			public void RemoveHighlighter()
			{
				_Highlighter?.Dispose();
				_Highlighter = null;
			}

			/// <summary>
			/// Takes the directory of the function's file, e.g. "src/lib/x.c" gives "src/lib",
			/// hides it in the open report and, when the project has coverage settings, appends it
			/// to the saved prefixes.
			/// </summary>
			public void MarkDirectoryAsSystem(CoverageReportReader.FunctionEntry entry)
			{
				int idx = entry.DeclaringFile.LastIndexOfAny(new char[] { '\\', '/' });
				if (idx == -1)
					throw new Exception("Unknown function location");

				string dir = entry.DeclaringFile.Substring(0, idx);
				ActiveReportReader?.AddSystemDirectoryPrefix(dir);

				var settings = SelectedProject?.Settings;
				var coverage = (settings?.Debug as RemoteDebugSubsystemSettings)?.CodeCoverage;
				if (coverage != null)
				{
					coverage.SystemDirectoryPrefixes = CollectionUtilities.Concat<string>(new IEnumerable<string>[] { coverage.SystemDirectoryPrefixes, new string[] { dir } }).ToArray();
					settings.SaveOrThrow();
				}
			}

			public void CloseActiveReport()
			{
				SelectedReport = default(ReportFile);
			}

			private class SolutionProjectWithCoverage : IProjectWithReports
			{
				IProjectConfiguration _Project;
				public SolutionProjectWithCoverage(IProjectConfiguration p)
				{
					_Project = p;
				}

				public string Name => _Project.DisplayName;
				public IProjectConfiguration Project => _Project;

				/// <summary>
				/// Loads the settings file again on each access, so callers get a fresh copy rather
				/// than a shared one.
				/// </summary>
				public VisualGDBProjectSettings2 Settings => SettingsSerializers.LoadProjectSettings(_Project.GetSettingsFile(null));

				/// <summary>
				/// Any failure yields null, which RefreshReports treats as a project without a
				/// report directory.
				/// </summary>
				public string GetCoverageReportDirectory()
				{
					try
					{
						using (var bs = ProjectContext4.CreateForProject(_Project, BuildConfigurations.None))
							return bs.GetExpandedPath();
					}
					catch
					{
						return null;
					}
				}
			}

			/// <summary>
			/// Stands in for a project opened by ShowReport: its report directory is the report
			/// file's folder and it has no project configuration.
			/// </summary>
			private class SyntheticProject : IProjectWithReports
			{
				string reportFile;
				string projectSettingsFile;
				public SyntheticProject(string reportFile, string projectSettingsFile)
				{
					this.reportFile = reportFile;
					this.projectSettingsFile = projectSettingsFile;
				}

				public string Name => "(launched project)";
				public IProjectConfiguration Project => null;
				public VisualGDBProjectSettings2 Settings => SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(projectSettingsFile));
				public string GetCoverageReportDirectory() => Path.GetDirectoryName(reportFile);
			}
		}
	}
}
