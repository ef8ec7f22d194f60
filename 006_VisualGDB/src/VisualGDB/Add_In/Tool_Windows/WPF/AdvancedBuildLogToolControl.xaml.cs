/*
 * Hosts a build-log tool window that shows one build log either as a text view (the `Editor`,
 * hosted through `windowsFormsHost`) or as a list of parsed messages. `ControllerImpl` is the
 * DataContext and holds the shared state: the current log, all available logs, the view mode, the
 * search text and an optional repair controller. The control's event handlers pass toolbar clicks,
 * list double-clicks and header clicks to the controller or the editor. `SetLogs` takes in a new
 * set of logs, chooses the view mode and decides which log to display. `Editor` and message list
 * link both ways: a message can open its source file or scroll the text view, and the editor can
 * ask to select a message in the list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelmeNex.WPF.Basics;
using VisualGDB.Backend.AdvancedBuildLogs;
using MeldeTia.Tools;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Text;
using GalleRio.GUI;
using GalleRio;
using System.Xml.Serialization;
using Dravidor;
using MeldeTia;
using GalleRio.CppEngine;
using VisualGDB.Backend.AdvancedBuildLogs.Repair;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	public partial class AdvancedBuildLogToolControl : IWpfToolWindowWithFontCallbacks
	{
		public readonly ControllerImpl Controller;
		/// <summary>
		/// Taken from the XAML width at construction, so that hiding the column by setting its
		/// width to zero can be undone later.
		/// </summary>
		readonly double _DefaultEntityNameWidth;
		/// <summary>
		/// Starts at DateTime.MinValue, so the first `ApplyVisualSettings` call is never throttled.
		/// </summary>
		DateTime _LastVisualsUpdateTime;

		public AdvancedBuildLogToolControl()
		{
			InitializeComponent();
			_DefaultEntityNameWidth = clmnEntity.Width;
			// The controller must exist before the next lines, because it creates the `Editor`
			// instance that is subscribed to and hosted.
			DataContext = Controller = new ControllerImpl(this.Dispatcher);
			Controller.Editor.FindRequested += Editor_CtrlFPressed; ;
			Controller.PropertyChanged += Controller_PropertyChanged;
			windowsFormsHost.Child = Controller.Editor;
			// Applies the saved setting at startup, because `Controller_PropertyChanged` only
			// reacts to later changes.
			UpdateEntityNamesColumn();
		}

		private void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if(e.PropertyName == nameof(Controller.ShowEntityNames))
				UpdateEntityNamesColumn();
		}

		void UpdateEntityNamesColumn()
		{
			if (Controller.ShowEntityNames)
				clmnEntity.Width = _DefaultEntityNameWidth;
			else
				clmnEntity.Width = 0;
		}

		/// <summary>
		/// Ctrl+F inside the editor moves focus to the search box and selects its text, so typing
		/// replaces the previous query.
		/// </summary>
		private void Editor_CtrlFPressed(object sender, EventArgs e)
		{
			Keyboard.Focus(txtSearchLog);
			txtSearchLog.SelectAll();
		}

		private void TreeView_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
		}

		private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// `OriginalSource` is the element clicked inside a row, and its DataContext is the
				// bound item. Clicks on anything not bound to a Message are ignored.
				var elem = e.OriginalSource as FrameworkElement;
				if (elem?.DataContext is AdvancedBuildLog.Message msg)
				{
					Controller.GoToMessage(msg);
				}
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			try
			{
				// The Description column (index 1) takes whatever width the other columns leave,
				// minus 32. Example: a ListView 800 wide whose other columns total 400 gives 800 -
				// 32 - 400 = 368. `Math.Max` keeps the result from going below zero.
				GridView view = ((ListView)sender).View as GridView;

				var descriptionColumn = view.Columns[1];
				double todo = view.Columns.Except(new[] { descriptionColumn }).Sum(c => c.ActualWidth);
				view.Columns[1].Width = Math.Max(0, ((ListView)sender).ActualWidth - 32 - todo);
			}
			catch (Exception ex)
			{

				Logger.Logger6.LogException(ex, "failed to resize Advanced Build Log columns");
			}
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		public void ApplyVisualSettings(IFontsAndColorsReader codeVisualSettingsProvider)
		{
			// Calls arriving less than 5 seconds after the last applied one are dropped. The
			// timestamp only moves on applied calls, so a call 3 s after one is skipped and a call
			// 6 s after it applies.
			var now = DateTime.Now;
			if((now - _LastVisualsUpdateTime).TotalSeconds < 5)
				return;
			_LastVisualsUpdateTime = now;
			var defaults = codeVisualSettingsProvider.GetOutputWindowVisualSettings();
			Controller.Editor.ApplyVisualSettings(defaults);

		}

		public void OnToolWindowActivating()
		{
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void OnShownViaMenuCommand()
		{
		}


		public void SetLoadInProgressStatus(bool loadInProgress)
		{
		}


		private void PreviousError_Click(object sender, RoutedEventArgs e)
		{
			// The four navigation handlers differ only in these flags: the first is true for the
			// Previous buttons and the second is true for the Error buttons.
			Controller.Editor.NavigateToMessage(true, true);
		}

		private void NextError_Click(object sender, RoutedEventArgs e)
		{
			Controller.Editor.NavigateToMessage(false, true);
		}

		private void PreviousMessage_Click(object sender, RoutedEventArgs e)
		{
			Controller.Editor.NavigateToMessage(true, false);
		}

		private void NextMessage_Click(object sender, RoutedEventArgs e)
		{
			Controller.Editor.NavigateToMessage(false, false);
		}

		private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Keeps the selected row visible, including when the selection is changed from code
			// through `SelectedMessage`.
			if (sender is ListView lv && lv.SelectedItem != null)
				lv.ScrollIntoView(lv.SelectedItem);
		}

		private void PreviousFindResult_Click(object sender, RoutedEventArgs e)
		{
			Controller.Search(true);
		}

		private void NextFindResult_Click(object sender, RoutedEventArgs e)
		{
			Controller.Search(false);
		}

		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			// Enter searches forward, like the Next button.
			if (e.Key == Key.Return)
				Controller.Search(false);
		}

		private void OpenSettings_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				HostHelpers.AppServices.ProjectRegistry.OpenOptionsPage(OptionsPageKind.AdvancedBuildLog);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void GoToBuildLog_Click(object sender, RoutedEventArgs e)
		{
			Controller.GoToBuildLog(Controller.SelectedMessage);
		}

		private void CopyErrorsToClipboard_Click(object sender, RoutedEventArgs e)
		{
			// Builds a fixed-width text table. Each column width starts at its header length and
			// grows to the longest cell in that column. Example: the header "Line" (4) with values
			// "12" and "1234" gives width 4, so "12" becomes "12  ".
			var cols = new[] { "Severity", "Description", "Project", "File", "Line" };
			var lengths = cols.ArraySelect(c => c.Length);

			var lines = new List<string[]>();
			lines.Add(cols);

			foreach (AdvancedBuildLog.Message msg in lvMessages.SelectedItems.OfType<AdvancedBuildLog.Message>())
			{
				var line = new[] { msg.Type.ToString(), msg.Record.Body, msg.ProjectName ?? "", msg.Record.Location.File, (msg.Record.Location.Position.Line + 1).ToString() };
				for (int i = 0; i < line.Length; i++)
					lengths[i] = Math.Max(lengths[i], line[i]?.Length ?? 0);
				lines.Add(line);
			}

			var output = new StringBuilder();
			foreach (var line in lines)
			{
				for (int i = 0; i < lengths.Length; i++)
				{
					if (i > 0)
						output.Append(" ");
					output.Append((line[i] ?? "").PadRight(lengths[i]));
				}
				// Each row ends with CRLF, including the last one.
				output.Append("\r\n");
			}
			ClipboardHelper.SetText(IntPtr.Zero, output.ToString());
		}

		private void ListView_HeaderClick(object sender, RoutedEventArgs e)
		{
			var column = (e.OriginalSource as GridViewColumnHeader)?.Column;
			// File and Line share one sort mode. Any other header text, or a click that is not on
			// a header, falls back to the original order.
			switch (column?.Header?.ToString())
			{
				case "Project":
					Controller.Log.SortBy(AdvancedBuildLog.MessageSortMode.Project);
					break;
				case "Entity":
					Controller.Log.SortBy(AdvancedBuildLog.MessageSortMode.Entity);
					break;
				case "File":
				case "Line":
					Controller.Log.SortBy(AdvancedBuildLog.MessageSortMode.FileLine);
					break;
				case "Description":
					Controller.Log.SortBy(AdvancedBuildLog.MessageSortMode.Description);
					break;
				default:
					Controller.Log.SortBy(AdvancedBuildLog.MessageSortMode.OriginalOrder);
					break;
			}
		}

		private void GoToDetail_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var obj = (sender as FrameworkElement)?.DataContext;

				// The DataContext may be a `SourceLocation4` or a `MessageNote`. For anything else
				// `loc` stays default, and only a location with `IsValid` set opens a file.
				SourceLocation4 loc = default;
				if (obj is SourceLocation4)
					loc = (SourceLocation4)obj;
				else if (obj is MessageNote)
					loc = ((MessageNote)obj).Location;

				if (loc.IsValid)
					HostHelpers.AppServices.ProjectRegistry?.OpenFile(loc.File, loc.Position.Line, loc.Position.CharOffset, ExportFlags.Normal);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void ViewMessages_Click(object sender, RoutedEventArgs e)
		{
			Controller.ViewMode = ControllerImpl.AdvancedBuildLogViewMode.Messages;
		}

		private void ViewLog_Click(object sender, RoutedEventArgs e)
		{
			Controller.ViewMode = ControllerImpl.AdvancedBuildLogViewMode.Log;
		}

		private void ShowMemoryExplorer_Click(object sender, RoutedEventArgs e)
		{
			HostHelpers.AppServices.ProjectRegistry?.InvokeCommand(AnnotationCommandIds.MemoryExplorer);
		}

		private void Review_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Controller.RepairController.ReviewAndApplyChanges();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Controller.RepairController.Cancel();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		#region Unused IWpfToolWindowWithFontCallbacks members
		public void OnToolWindowClosed()
		{
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}
		#endregion
		
		/// <summary>
		/// View model behind the window. Properties raise `PropertyChanged`, and setters for
		/// persisted options write to AppSettings and save immediately.
		/// </summary>
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			/// <summary>
			/// Used only to defer focusing the editor until after a view switch.
			/// </summary>
			private readonly System.Windows.Threading.Dispatcher _Dispatcher;

			internal BuildLogOutputView Editor { get; }

			AdvancedBuildLog.Message _SelectedMessage;

			AdvancedBuildLog _Log;

			AdvancedBuildLog[] _AllLogs;

			string _LogSearchText;

			AdvancedBuildRepairController _RepairController;

			public AdvancedBuildLog.Message SelectedMessage
			{ 
				get => _SelectedMessage;
				set
				{
					_SelectedMessage = value;
					OnPropertyChanged(nameof(SelectedMessage));
				}
			}

			public bool ColorizeLog
			{
				// Backed directly by app settings, so the value survives restarts. The setter also
				// redraws the editor so the colour change shows at once.
				get => HostHelpers.AppServices.AppSettings.AdvancedBuild.ColorAdvancedBuildOutput;
				set
				{
					HostHelpers.AppServices.AppSettings.AdvancedBuild.ColorAdvancedBuildOutput = value;
					HostHelpers.AppServices.AppSettings.Save();
					OnPropertyChanged(nameof(ColorizeLog));
					Editor.Redraw();
				}
			}

			/// <summary>
			/// Raised by the editor. It switches to the message list and selects the given message
			/// there.
			/// </summary>
			private void Editor_HandleGoToBuildMessage(AdvancedBuildLog.Message obj)
			{
				ViewMode = AdvancedBuildLogViewMode.Messages;
				SelectedMessage = obj;
			}

			public AdvancedBuildLog Log
			{
				get => _Log;
				set
				{
					_Log = value;
					OnPropertyChanged(nameof(Log));
					// Besides notifying bindings, the setter pushes the new log into the text
					// view.
					Editor.SetBuildLog(value);
				}
			}

			public AdvancedBuildLog[] AllLogs
			{
				get => _AllLogs;
				set
				{
					_AllLogs = value;
					OnPropertyChanged(nameof(AllLogs));
					// `HasMultipleLogs` is derived from `AllLogs`, so it is notified with it.
					OnPropertyChanged(nameof(HasMultipleLogs));
				}
			}

			public ControllerImpl(System.Windows.Threading.Dispatcher dispatcher)
			{
				_Dispatcher = dispatcher;
				Editor = new BuildLogOutputView { BackColor = System.Drawing.Color.Empty, ForeColor = System.Drawing.Color.Empty };
				Editor.GoToMessageRequested += Editor_HandleGoToBuildMessage;
			}

			/// <summary>
			/// True only for two or more logs; a null array counts as zero.
			/// </summary>
			public bool HasMultipleLogs => (AllLogs?.Length ?? 0) > 1;

			public enum AdvancedBuildLogViewMode
			{
				Messages,
				Log
			}

			/// <summary>
			/// The window starts in the raw log view.
			/// </summary>
			AdvancedBuildLogViewMode _ViewMode = AdvancedBuildLogViewMode.Log;
			public AdvancedBuildLogViewMode ViewMode
			{
				get => _ViewMode;
				set
				{
					_ViewMode = value;
					OnPropertyChanged(nameof(ViewMode));
					// `ViewMessages` and `ViewLog` are derived from `_ViewMode`, so each change
					// notifies both.
					OnPropertyChanged(nameof(ViewMessages));
					OnPropertyChanged(nameof(ViewLog));
				}
			}

			public bool ViewMessages { get => _ViewMode == AdvancedBuildLogViewMode.Messages; }
			public bool ViewLog { get => _ViewMode == AdvancedBuildLogViewMode.Log; }

			public string LogSearchText
			{
				get => _LogSearchText;
				set
				{
					_LogSearchText = value;
					OnPropertyChanged(nameof(LogSearchText));
				}
			}

			public bool ShowEntityNames
			{
				get => HostHelpers.AppServices.AppSettings.AdvancedBuild.ShowEntityNames;
				set
				{
					HostHelpers.AppServices.AppSettings.AdvancedBuild.ShowEntityNames = value;
					HostHelpers.AppServices.AppSettings.Save();
					OnPropertyChanged(nameof(ShowEntityNames));
				}
			}

			public AdvancedBuildRepairController RepairController
			{
				get => _RepairController;
				private set
				{
					_RepairController = value;
					OnPropertyChanged(nameof(RepairController));
				}
			}

			public void SetLogs(LogSelectionArgs ctx)
			{
				// The previous repair controller is disposed first. A new one is created only for
				// a new build that has a default log, so other reasons leave it null.
				RepairController?.Dispose();
				RepairController = null;

				if (ctx.Reason == BuildCompletionReason.NewBuild && ctx.DefaultToShow != null)
				{
					// The message list opens only when the default log's `FilteredMessages`
					// contain at least one error. Otherwise the raw log is shown.
					if (ctx.DefaultToShow.FilteredMessages.FirstOrDefault(m => m.Type == ParsedBuildMessageType.Error) != null)
						ViewMode = AdvancedBuildLogViewMode.Messages;
					else
						ViewMode = AdvancedBuildLogViewMode.Log;
					RepairController = AdvancedBuildRepairController.CreateIfNeeded(ctx.DefaultToShow, ctx.Solution);
				}
				else
				{
					ViewMode = AdvancedBuildLogViewMode.Log;
				}

				// Remembers the category before `AllLogs` is replaced, so the same category can be
				// picked again from the new set.
				var prevSelection = Log?.Category;
				AllLogs = ctx.AllLogs;
				// The current log is kept only when a log is already shown, a default exists, its
				// category differs and it has `NoAutoActivation` set. Example: showing category A
				// with a new default B that has `NoAutoActivation` keeps A's existing Log object.
				// With no default, the previous category is picked again, then the first log, then
				// null if the list is empty.
				if (Log == null || ctx.DefaultToShow == null || Log.Category == ctx.DefaultToShow.Category || !ctx.DefaultToShow.NoAutoActivation)
				{
					if (ctx.DefaultToShow != null)
						Log = ctx.DefaultToShow;
					else
						Log = AllLogs.FirstOrDefault(l => l.Category == prevSelection) ?? AllLogs.FirstOrDefault();
				}
			}

			public void Search(bool searchUp)
			{
				if (string.IsNullOrEmpty(LogSearchText))
					return;

				// The start point comes from `GetSelectionBoundary(!searchUp)`, so it depends on
				// direction. The case-sensitivity setting is negated before it is passed.
				var result = Editor.FindText(Editor.GetSelectionBoundary(!searchUp), LogSearchText, searchUp, !HostHelpers.AppServices.AppSettings.AdvancedBuild.BuildLogSearchIsCaseSensitive, true, TextBrowserControl.SearchMode.SelectOnly);
				if (!result.Success)
					MessageDialogs.ShowInfo("'" + LogSearchText + "' was not found in the build log.");
			}

			public void GoToBuildLog(AdvancedBuildLog.Message msg)
			{
				try
				{
					ViewMode = AdvancedBuildLogViewMode.Log;
					Editor.ScrollToMessage(msg);
					// Focus is queued at ContextIdle priority, so it runs after the dispatcher has
					// handled the view-mode change and the scroll.
					_Dispatcher.BeginInvoke(new Action(ActivateLog), System.Windows.Threading.DispatcherPriority.ContextIdle);
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}


			#region Go2Error
			void ActivateLog()
			{
				Editor.Focus();
			}

			/// <summary>
			/// Opens the message's source location. If the location is not valid, or the file fails
			/// to open and the user agrees, it shows the message in the raw log instead.
			/// </summary>
			internal void GoToMessage(AdvancedBuildLog.Message msg)
			{
				var d = msg.Record;
				if (d.Location.IsValid)
				{
					var loc = msg.Record.Location;
					try
					{
						HostHelpers.AppServices.ProjectRegistry?.OpenFile(loc.File, loc.Position.Line, loc.Position.CharOffset, ExportFlags.Normal);
					}
					catch (FileOpenException ex)
					{
						// Only `FileOpenException` is handled here. Other exceptions propagate to
						// `ListView_MouseDoubleClick`, which reports them.
						if (MessageDialogs.AskWarning("Could not open '" + ex.FilePath + "'. The file path might have been parsed incorrectly.\nWould you like to view the original message produced by the build system?"))
							GoToBuildLog(msg);
					}
				}
				else
					GoToBuildLog(msg);

			}
			#endregion

			

		}
	}
}
