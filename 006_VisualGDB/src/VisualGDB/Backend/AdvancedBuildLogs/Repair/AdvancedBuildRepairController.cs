/*
 * Collects undefined-symbol linker errors from a build log, groups them per project and link
 * output, and runs a background analysis that proposes project configuration fixes for them.
 * CreateIfNeeded builds the controller, and the constructor starts a thread running
 * AnalysisThreadBody, which feeds each error collection to FrameworkFixer and
 * MissingSymbolRepairAnalyzer. UpdateGlobalStatus then turns the share of located symbols into
 * Status, FixesFound and possibly the Fixes view. Optional advanced analysis actions run on their
 * own threads through PerformAdvancedAnalysis, and CompleteRepair applies the checked fixes.
 * Cancel and Dispose set the _Aborted event that is handed to the analyzer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VelmeNex.WPF.Basics;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Interfaces;
using MeldeTia.Tools;

namespace VisualGDB.Backend.AdvancedBuildLogs.Repair
{
	public class AdvancedBuildRepairController : NotifyPropertyChangedImpl, IDisposable
	{
		private readonly Cache _Cache;
		public FixableBuildErrors[] ErrorCollections { get; }
		readonly string _BaseMessage;

		ViewModeEnum _ViewMode;

		public ViewModeEnum ViewMode
		{
			get => _ViewMode;
			set
			{
				// Fix actions are consolidated before the view switches, so the Fixes view has
				// SuggestedFixes to show; Summary is re-announced because its text depends on the
				// mode.
				if (value == ViewModeEnum.Fixes)
				{
					foreach (var e in ErrorCollections.EnsureNotNull())
						e.ConsolidateFixActions();
				}

				_ViewMode = value;
				OnPropertyChanged(nameof(ViewMode));
				OnPropertyChanged(nameof(Summary));
			}
		}
		bool _FixesFound;

		public bool FixesFound
		{
			get => _FixesFound;
			set
			{
				_FixesFound = value;
				OnPropertyChanged(nameof(FixesFound));
			}
		}

		public string Summary
		{
			get
			{
				switch (_ViewMode)
				{
					case ViewModeEnum.Errors:
						return "VisualKernel can help you fix the following build errors. Use the buttons at the bottom of this window to try various automatic fixes.";
					case ViewModeEnum.Fixes:
						return "VisualKernel suggests the following configuration changes to fix the build errors:";
					default:
						return "Error";
				}
			}
		}

		IAdvancedBuildErrorAnalysisAction[] _AdvancedAnalysisActions;

		public IAdvancedBuildErrorAnalysisAction[] AdvancedAnalysisActions
		{
			get => _AdvancedAnalysisActions;
			set
			{
				_AdvancedAnalysisActions = value;
				OnPropertyChanged(nameof(AdvancedAnalysisActions));
			}
		}

		private IAdvancedBuildErrorAnalysisAction _ActiveAnalysisAction;
		public IAdvancedBuildErrorAnalysisAction ActiveAnalysisAction
		{
			get => _ActiveAnalysisAction;
			set
			{
				_ActiveAnalysisAction = value;
				OnPropertyChanged(nameof(ActiveAnalysisAction));
			}
		}

		bool _AdvancedAnalysisRunning;

		public bool AdvancedAnalysisRunning
		{
			get => _AdvancedAnalysisRunning;
			set
			{
				_AdvancedAnalysisRunning = value;
				OnPropertyChanged(nameof(AdvancedAnalysisRunning));
			}
		}

		Thread _AnalysisThread;

		public void PerformAdvancedAnalysis(IAdvancedBuildErrorAnalysisAction action)
		{
			// The action is asked for its options on the caller's thread before the running check
			// and before the worker thread is created.
			var options = action.AskForDetailsIfNeeded();
			if (AdvancedAnalysisRunning)
				throw new Exception("Analysis action is already running");
			ActiveAnalysisAction = action;
			AdvancedAnalysisRunning = true;
			var t = new Thread(() =>
			{
				try
				{
					action.RunSynchronously(options);
				}
				catch (Exception ex)
				{
					// Exceptions from the action do not escape the worker thread; they are handed
					// to the dispatcher for display.
					HostHelpers.TryBeginInvoke(() => MessageDialogs.HandleException(ex), false);
				}
				finally
				{
					// The flag is cleared and the status recomputed even when the action failed;
					// errors from UpdateGlobalStatus are swallowed so that the action's own status
					// message is still posted.
					AdvancedAnalysisRunning = false;
					try
					{
						UpdateGlobalStatus();
					}
					catch { }
					HostHelpers.TryPostToDispatcher(() => MessageDialogs.ShowStatusMessage(action.Status));
				}
			});
			t.Start();
		}

		public AdvancedBuildRepairController(IEnumerable<FixableBuildErrors> errors, Cache cache)
		{
			ErrorCollections = errors.ToArray();
			_Cache = cache;

			// Symbols are counted once across all collections, so a symbol missing in two projects
			// adds 1 to the total.
			var total = ErrorCollections.SelectMany(r => r.UndefinedSymbols.EnsureNotNull()).Distinct().Count();
			_BaseMessage = string.Format("Found {0} undefined symbols.", total);

			// With 3 symbols this yields "Found 3 undefined symbols. Analyzing..."; trimming the
			// period avoids a doubled one.
			Status = new BasicStatusMessage(_BaseMessage.TrimEnd('.') + ". Analyzing...", -1);
			// Analysis begins as soon as the object is constructed, so the error collections must
			// be complete by this point.
			_AnalysisThread = new Thread(AnalysisThreadBody);
			_AnalysisThread.Start();
		}
		BasicStatusMessage _Status;

		public BasicStatusMessage Status
		{
			get => _Status;
			set
			{
				_Status = value;
				OnPropertyChanged(nameof(Status));
			}
		}
		/// <summary>
		/// Set by Cancel and never reset; the analyzer receives it so it can stop early.
		/// </summary>
		readonly ManualResetEvent _Aborted = new ManualResetEvent(false);
		RepairState _State = RepairState.Analyzing;
		public RepairState State
		{
			get => _State;
			set
			{
				_State = value;
				OnPropertyChanged(nameof(State));
			}
		}

		public void Cancel()
		{
			_Aborted.Set();
		}

		public void Dispose()
		{
			// Signals cancellation before disposing the collections that the analysis thread may
			// still be using.
			Cancel();
			foreach (var e in this.ErrorCollections.EnsureNotNull())
				e.Dispose();
		}

		/// <summary>
		/// Holds lookup results passed to MissingSymbolRepairAnalyzer; a caller may pass the same
		/// instance to several controllers.
		/// </summary>
		public class Cache
		{
			public Dictionary<HostDirectoryKey, CachedToolchainContext> ToolchainCache = new Dictionary<HostDirectoryKey, CachedToolchainContext>();
			public Dictionary<string, RemoteContentsCache> RemoteDirectoryCache = new Dictionary<string, RemoteContentsCache>();
			public class CachedToolchainContext
			{
				public string[] LibraryDirectories;
			}

			public class RemoteContentsCache
			{
				public Dictionary<string, RemoteFileSet> QueriedRemoteDirs = new Dictionary<string, RemoteFileSet>();
			}

			/// <summary>
			/// Default struct equality compares both fields, which lets this type serve as a
			/// dictionary key.
			/// </summary>
			public struct HostDirectoryKey
			{
				public string Host;
				public string Location;
			}
		}

		public static AdvancedBuildRepairController CreateIfNeeded(AdvancedBuildLog log, Cache cache)
		{
			var rx = RegularExpressionCollection.Instance.KnownErrorMessages;
			var filesByName = new Dictionary<ProjectAndTarget, FixableProjectErrorBuilder>();
			foreach (var m in log.AllMessages)
			{
				if (m.IsError && m.Record.Body != null)
				{
					// Group 1 of the match is taken as the undefined symbol name.
					var mr = rx.UndefinedReference.Match(m.Record.Body);
					if (mr.Success)
					{
						string target = null;
						// A target is recorded only for GCC linker steps with a known output file;
						// other errors fall under a null target for their project.
						if (m.Scope?.Info.ToolType == ParsedBuildToolType.GCCLD && m.Scope.Info.OutputFile != null)
							target = m.Scope.Info.OutputFile;
						// Errors are grouped by project and target, and the HashSet drops repeated
						// symbols within a group.
						filesByName.GetOrInsert(new ProjectAndTarget(m.ProjectName, target), k => new FixableProjectErrorBuilder(k.ProjectName, k.TargetName)).UndefinedSymbols.Add(mr.Groups[1].Value);
					}
				}
			}

			Dictionary<string, IProjectConfiguration> projectsByShortName;
			try
			{
				projectsByShortName = HostHelpers.AppServices.ProjectRegistry.ProjectCollection.GetProjects(false).ToOverridingDictionary(p => p.DisplayName);
			}
			catch (Exception ex)
			{
				Logger.ExceptionLogger.Warning(ex, "failed to obtain a list of projects");
				// If the project list cannot be obtained, no controller is created at all.
				return null;
			}

			if (filesByName.Count > 0)
				return new AdvancedBuildRepairController(filesByName.Values
					.Select(e => e.Complete(projectsByShortName)), cache);

			return null;
		}

		private void AnalysisThreadBody()
		{
			try
			{
				List<IAdvancedBuildErrorAnalysisAction> actions = new List<IAdvancedBuildErrorAnalysisAction>();
				var fixer = new FrameworkFixer();
				var analyzer = new MissingSymbolRepairAnalyzer(_Cache, _Aborted);
				// The analyzer raises status changes on the analysis thread, and they replace
				// Status directly.
				analyzer.StatusChanged += (p) => Status = p;

				foreach (var collection in ErrorCollections)
				{
					try
					{
						fixer.AddFixesForUndefinedSymbols(collection);
						analyzer.RegisterUndefinedSymbols(collection);
					}
					catch (Exception ex)
					{
						// A failure in one collection is stored on it, and the remaining
						// collections are still analyzed.
						collection.Error = ex;
					}
				}

				try
				{
					actions.AddRange(analyzer.CreateAnalysisActions().EnsureNotNull());
				}
				catch (Exception ex)
				{
					Logger.ExceptionLogger.Warning(ex, "failed to analyze build errors");
				}

				UpdateGlobalStatus();
				AdvancedAnalysisActions = actions.ToArray();
				State = RepairState.Completed;
			}
			catch (Exception ex)
			{
				Status = new BasicStatusMessage(ex);
				State = RepairState.Failed;
			}
		}

		private void UpdateGlobalStatus()
		{
			// Both counts use distinct names. With 5 missing and 3 having a BestFix, Status reads
			// "3 out of 5" and the view stays on Errors. With 5 of 5, the view switches to Fixes.
			// With no symbols, both counts are 0: the warning status is shown and the view still
			// switches.
			var undefinedSymbols = ErrorCollections.SelectMany(r => r.UndefinedSymbols.EnsureNotNull()).Select(s => s.Name).Distinct().Count();
			var fixedSymbols = ErrorCollections.SelectMany(r => r.UndefinedSymbols.EnsureNotNull()).Where(s => s.BestFix != null).Select(r => r.Name).Distinct().Count();
			if (fixedSymbols != 0)
				if (fixedSymbols != undefinedSymbols)
					Status = new BasicStatusMessage(StatusReportType.Info, string.Format("Successfully located {0} out of {1} previously missing symbols.", fixedSymbols, undefinedSymbols));
				else
					Status = new BasicStatusMessage(StatusReportType.Info, string.Format("Successfully located {0} previously missing symbols.", fixedSymbols));
			else
				Status = new BasicStatusMessage(StatusReportType.Warning, _BaseMessage);
			if (fixedSymbols == undefinedSymbols)
				ViewMode = ViewModeEnum.Fixes;
			FixesFound = fixedSymbols > 0;
		}

		public void ReviewAndApplyChanges()
		{
			BuildErrorRepairWindow.Run(this);
		}

		public void CompleteRepair()
		{
			bool changedSomething = false;
			foreach (var c in ErrorCollections)
			{
				if (c.SuggestedFixes == null)
					c.ConsolidateFixActions();

				// Takes the selected fix of each checked suggestion, dropping nulls; the set
				// removes duplicate actions shared by several suggestions.
				var remaining = c.SuggestedFixes.EnsureNotNull().Where(f => f.IsChecked).Select(g => g.SelectedRecord.Fix).WhereNotNull().ToHashSet();

				// Apply receives the set of still-pending actions. The loop removes the applied
				// action afterwards, so it ends even if Apply leaves the set unchanged.
				while (remaining.Count > 0)
				{
					var action = remaining.First();
					action.Apply(c.Context, c.Project, remaining);
					changedSomething = true;
					remaining.Remove(action);
				}
			}
			// The info message appears only if at least one fix was applied.
			if (changedSomething)
				MessageDialogs.ShowInfo("Successfully updated project settings. Try building the solution again.");
		}
		public enum RepairState
		{
			Analyzing,
			Completed,
			Failed
		}

		public enum ViewModeEnum
		{
			Errors,
			Fixes
		}

		private class FixableProjectErrorBuilder
		{
			public HashSet<string> UndefinedSymbols = new HashSet<string>();
			public string ProjectName, TargetName;
			public FixableProjectErrorBuilder(string name, string targetName)
			{
				ProjectName = name;
				TargetName = targetName;
			}

			/// <summary>
			/// Any failure, including an unknown project name, yields an error-only
			/// FixableBuildErrors instead of throwing, so one bad project does not stop the others;
			/// the context is always built for the Debug configuration.
			/// </summary>
			public FixableBuildErrors Complete(Dictionary<string, IProjectConfiguration> projectsByShortName)
			{
				try
				{
					IProjectConfiguration p;
					if (!projectsByShortName.TryGetValue(ProjectName, out p))
						throw new Exception("Could not find a project corresponding to '" + ProjectName + "'");

					var ctx = (ProjectContext3)ProjectContext4.CreateForProject(p, BuildConfigurations.Debug);
					return new FixableBuildErrors(ProjectName, ctx, p, TargetName, UndefinedSymbols);
				}
				catch (Exception ex)
				{
					return new FixableBuildErrors(ProjectName, ex);
				}
			}
		}

		/// <summary>
		/// Dictionary key pairing a project with a link output; default struct equality compares
		/// both names, and the target may be null.
		/// </summary>
		struct ProjectAndTarget
		{
			public readonly string ProjectName;
			public readonly string TargetName;
			public ProjectAndTarget(string projectName, string targetName)
			{
				ProjectName = projectName;
				TargetName = targetName;
			}
		}
	}
}
