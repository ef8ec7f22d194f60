/*
 * Maintains the view model behind a header-discovery bar for one source file. Each
 * HeaderDiscoveryState passed to UpdateIfNeeded becomes a status message, a review-button caption,
 * a sorted list of missing headers, and a directory list that holds discovered include paths
 * followed by suggested configuration changes. Both lists are patched in place, position by
 * position, so entries that still match keep their objects. A project settings accessor is created
 * lazily and cached, and it supplies directory mapping, suggested changes, a remote file locator
 * and a high-level tip. User actions are forwarded to the code engine, some are optionally
 * persisted into project settings, and their exceptions are reported instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CppLanguageService.HeaderDiscovery;
using MeldeTia.Algorithms;
using MeldeTia.Tools;
using GalleRio.CppEngine;
using VelmeNex.WPF.Basics;
using VisualGDB;
using VisualGDB.AutoTests;

namespace CppLanguageService.SourceBars
{
	/// <summary>
	/// After Dispose, UpdateIfNeeded returns at once and the cached settings accessor is released;
	/// locator and tip subscriptions are left as they are.
	/// </summary>
	class HeaderDiscoveryBarModel : NotifyPropertyChangedImpl, IHeaderDiscoveryBarModel, ITopSourceBarModel, IDisposable
	{
		public readonly SourceFileSession SourceFile;
		/// <summary>
		/// Starts on RemoteItems. It switches to Directories once an update finds nothing
		/// unresolved, and to Files when the remote locator first reports discovered files.
		/// </summary>
		private HeaderDiscoveryViewMode _ViewMode = HeaderDiscoveryViewMode.RemoteItems;
		/// <summary>
		/// One-shot flag, so the automatic switch to the directory view happens at most once per
		/// model and does not override a view chosen later.
		/// </summary>
		private bool _AutoSwitchToDirectoryViewPending = true;

		public MissingHeaderFileList MissingHeaders { get; } = new MissingHeaderFileList();
		public DiscoveredHeaderDirectoryList DiscoveredDirectories { get; } = new DiscoveredHeaderDirectoryList();
		private HeaderDiscoveryState _LastKnownState;
		/// <summary>
		/// Created lazily by ProvideCachedSettingsAccessor and then reused. It stays null if
		/// creation throws, so each later use tries again; this model disposes it.
		/// </summary>
		private IProjectSettingsAccessor _CachedSettingsAccessor;
		private bool _Disposed;
		/// <summary>
		/// Ensures TryCreateRemoteFileLocator is attempted only once, even when it returned null.
		/// </summary>
		private bool _RemoteFileLocatorCreated;
		/// <summary>
		/// Filled on first read of DirectoryAddContexts, including the single error entry when that
		/// read failed, so a failure is not retried.
		/// </summary>
		private DiscoveredHeaderDirectoryAddContext[] _CachedDirectoryAddContexts;
		private IntelliSenseSetupProgressObject _RepairStatus;
		private RemoteFileLocatorHint _RemoteFileLocatorHint;
		private IHighLevelHeaderDiscoveryTip _HighLevelTip;

		public HeaderDiscoveryBarModel(SourceFileSession sourceFile, HeaderDiscoveryState state)
		{
			SourceFile = sourceFile;
			// Applies the initial state at once, so the bar has text and lists from construction
			// on.
			UpdateIfNeeded(state);
		}

		string _StatusText;

		public void Dispose()
		{
			_Disposed = true;
			_CachedSettingsAccessor?.Dispose();
			_CachedSettingsAccessor = null;
		}

		public void DoPeriodicUpdates()
		{
		}

		/// <summary>
		/// Plural ending for counts: 1 gives "", while 0 or 3 give "s".
		/// </summary>
		private static string Suffix(int count)
		{
			return count == 1 ? "" : "s";
		}

		/// <summary>
		/// Recomputes all bar content from the state. It updates the texts, patches MissingHeaders
		/// and then DiscoveredDirectories, refreshes the remote locator and tip, and finally forces
		/// a reparse when the discovered include directories differ from those of the last parse.
		/// Any exception is logged to the header discovery log rather than thrown.
		/// </summary>
		public void UpdateIfNeeded(HeaderDiscoveryState discoveryState)
		{
			try
			{
				if (_Disposed)
					return;
				_LastKnownState = discoveryState;
				// Keeps only records with a header name, keeps the first record per name, and
				// treats a null KnownFiles as empty.
				var allFiles = discoveryState.KnownFiles?.Where(f => f.HeaderFileName != null).Distinct(new FileRecordComparerByName()).ToArray() ?? new HeaderDiscoveryState.MissingFileRecord[0];
				// A record counts as unresolved when it has no physical path yet.
				var unresolvedFiles  = allFiles.Where(f => string.IsNullOrEmpty(f.PhysicalPath)).ToArray();
				// Remembered so that IgnoreSourceFiles can ignore every unresolved header when no
				// specific file is named.
				_UnresolvedFileNames = unresolvedFiles.Select(f => f.HeaderFileName).ToArray();
				// A non-negative ActiveFileIndex means a search is still running.
				if (discoveryState.ActiveFileIndex >= 0)
				{
					IsActiveSearchInProgress = true;
					var msg = "Searching for ";
					// The active file's name is shown only when the index lies inside KnownFiles;
					// otherwise the text falls back to a generic "missing files".
					if (discoveryState.KnownFiles != null && discoveryState.ActiveFileIndex < discoveryState.KnownFiles.Length)
						msg += " " + discoveryState.KnownFiles[discoveryState.ActiveFileIndex].HeaderFileName;
					else
						msg += "missing files";
					// Example: with 3 unresolved files, " and 2 other files" is appended.
					if (unresolvedFiles.Length > 1)
						msg += $" and {unresolvedFiles.Length - 1} other file{Suffix(unresolvedFiles.Length - 1)}";

					if (!String.IsNullOrEmpty(discoveryState.SearchedDirectory)  && discoveryState.ActiveFileIndex != -1)
						msg += " in " + discoveryState.SearchedDirectory;
					msg += "...";
					SetNormalStatusText(msg);
					ReviewButtonText = "Review...";
				}
				else
				{
					IsActiveSearchInProgress = false;
					string msg;
					if (unresolvedFiles.Length == 0)
					{
						// Example: a count of 1 gives "Found 1 additional include directory
						// required by the current file".
						var count = discoveryState.DiscoveredDirectories?.Length ?? 0;
						var btw = count == 1 ? "directory" : "directories";
						msg = $"Found {count} additional include {btw} required by the current file";
						ReviewButtonText = "Add to Project Properties...";
					}
					else
					{
						msg = "Could not find " + unresolvedFiles[0].HeaderFileName;
						if (unresolvedFiles.Length > 1)
							msg += $" and {unresolvedFiles.Length - 1} other file{Suffix(unresolvedFiles.Length - 1)}";
						msg += ".";
						ReviewButtonText = "Review...";
					}
					SetNormalStatusText(msg);
				}


				// Resolved and unresolved records are both listed, ordered by lower-cased name so
				// that case does not affect the order.
				var filteredForList = allFiles.OrderBy(f => f.HeaderFileName.ToLower()).ToArray();
				TranslateMissingFileList(MissingHeaders, filteredForList);
				// Fires only on the first update with no unresolved files, so a later user choice
				// of view is left alone.
				if (unresolvedFiles.Length == 0 && _AutoSwitchToDirectoryViewPending)
				{
					_AutoSwitchToDirectoryViewPending = false;
					ViewMode = HeaderDiscoveryViewMode.Directories;
				}

				// pos walks DiscoveredDirectories.Directories. The first part mirrors
				// availableDirs in order, and suggested configuration changes follow after it.
				int pos = 0;
				var availableDirs = (discoveryState.DiscoveredDirectories.EnsureNotNull()).ToList();
				// Uses the accessor as it stands before the loop. If it is still null here,
				// suggestedChanges is null and the loop over changes below does nothing.
				var suggestedChanges = _CachedSettingsAccessor?.TranslateFoundDirectoriesToConfigurationChanges(availableDirs);
				foreach (var dir in availableDirs)
				{
					// Mapping a directory needs the accessor. Without one the directory is skipped
					// and pos does not advance.
					ProvideCachedSettingsAccessor();
					if (_CachedSettingsAccessor == null)
						continue;
					// If the entry at this position already represents the same directory, only
					// its file names are refreshed and the existing object is kept.
					if (pos  < DiscoveredDirectories.Directories.Count && DirectoryMatcher.PathsEqual((DiscoveredDirectories.Directories[pos] as DiscoveredIncludePath)?.Directory.OriginalDirectory, dir))
					{
						// Lists the names of missing headers that MatchesDirectory attributes to
						// this directory.
						DiscoveredDirectories.Directories[pos].DiscoveredFiles = MissingHeaders.Files.Where(f => f.MatchesDirectory(dir)).Select(f => f.Name).ToArray();
						pos++;
						continue;
					}

					// Builds a new entry from the mapped directory path and the same matching
					// header names, then appends it or overwrites the entry at pos.
					var obj = new DiscoveredIncludePath(_CachedSettingsAccessor.MapDirectoryPath(dir), MissingHeaders.Files.Where(f => f.MatchesDirectory(dir)).Select(f => f.Name).ToArray());
					if (pos >= DiscoveredDirectories.Directories.Count)
						DiscoveredDirectories.Directories.Add(obj);
					else
						DiscoveredDirectories.Directories[pos] = obj;

					pos++;
				}

				// Removes the leftover directory entries past pos but keeps
				// SuggestedConfigurationChange entries. i advances only past kept entries, because
				// RemoveAt shifts the rest down.
				for (int i = pos; i < DiscoveredDirectories.Directories.Count; )
				{
					if (DiscoveredDirectories.Directories[i] is SuggestedConfigurationChange)
						i++;
					else
						DiscoveredDirectories.Directories.RemoveAt(i);
				}

				// Writes the suggested changes from pos onward and replaces an entry only when it
				// does not already match. Entries beyond the last change are not removed here.
				foreach (var change in suggestedChanges.EnsureNotNull())
				{
					if (pos >= DiscoveredDirectories.Directories.Count)
						DiscoveredDirectories.Directories.Add(change);
					else if ((DiscoveredDirectories.Directories[pos] as SuggestedConfigurationChange)?.IsMatch(change) != true)
						DiscoveredDirectories.Directories[pos] = change;
					pos++;
				}

				// Runs after MissingHeaders has been patched, because both calls read its current
				// files.
				UpdateRemoteFileLocator();
				UpdateHighLevelTip();

				using (var fc = SourceFile.AcquireParseResult(false, true))
				{
					if (fc?.Handle != null)
						if ((discoveryState.KnownFiles?.Length ?? 0) > 0)
							if (fc.Handle.Id != SourceFile.PendingLine)
							{
								// Compares the non-empty include directories of the last parse
								// with the discovered ones, in order; a difference in order alone
								// also counts as a change.
								var oldDirs = (fc.Handle.Context.IncludeDirectories?.Where(x => !String.IsNullOrEmpty(x)) ?? new string[0]).ToArray();
								var newDirs = (discoveryState.DiscoveredDirectories?.Where(x => !String.IsNullOrEmpty(x)) ?? new string[0]).ToArray();
								if (!oldDirs.SequenceEqual(newDirs))
								{
									if (oldDirs.Length > 0 || newDirs.Length > 0)
									{
										SourceFile.CodeEngine?.HeaderDiscoveryLog?.Debug($"Reparsing {SourceFile.FilePath} due to changes in discovered include directories: [{string.Join(";", oldDirs)}] => [{string.Join(";", newDirs)}]");
										SourceFile.ForceReparse();
										// Marks this parse handle so the next update waits for the
										// reparse instead of requesting it again.
										SourceFile.PendingLine = fc.Handle.Id;
									}
									else
										SourceFile.CodeEngine?.HeaderDiscoveryLog?.Debug("Unexpected !SequenceEqual()");
								}
							}
				}
			}
			catch (Exception e)
			{
				SourceFile?.CodeEngine?.HeaderDiscoveryLog?.Report(e, "while trying to update header discovery state");
			}
		}

		/// <summary>
		/// Patches col to match headerFiles position by position and keeps an entry when its Key
		/// equals the record. Example: old [a,b,c] and new [a,c] keep a, replace b with c, and
		/// remove the trailing entry.
		/// </summary>
		private void TranslateMissingFileList(MissingHeaderFileList stateObject, IEnumerable<HeaderDiscoveryState.MissingFileRecord> headerFiles)
		{
			int pos = 0;
			var col = stateObject.Files;
			foreach (var f in headerFiles)
			{
				if (pos >= col.Count)
					col.Add(new MissingHeaderFile(f.HeaderFileName, f.PhysicalPath.NullIfEmpty(), ResolveInclusionPoint(f), f));
				else if (!f.Equals(col[pos].Key))
					col[pos] = new MissingHeaderFile(f.HeaderFileName, f.PhysicalPath.NullIfEmpty(), ResolveInclusionPoint(f), f);
				pos++;
			}

			while (pos < col.Count)
				col.RemoveAt(pos);
		}

		MissingHeaderFile[] _LastCheckedMissingHeaders;
		/// <summary>
		/// Treats records with the same header name as duplicates for Distinct in UpdateIfNeeded.
		/// </summary>
		class FileRecordComparerByName : IEqualityComparer<HeaderDiscoveryState.MissingFileRecord>
		{
			public bool Equals(HeaderDiscoveryState.MissingFileRecord x, HeaderDiscoveryState.MissingFileRecord y)
			{
				return StringComparer.InvariantCulture.Equals(x.HeaderFileName, y.HeaderFileName);
			}

			public int GetHashCode(HeaderDiscoveryState.MissingFileRecord obj)
			{
				// Records without a name hash to 0.
				return obj.HeaderFileName?.GetHashCode() ?? 0;
			}
		}

		/// <summary>
		/// Runs only when the build settings accessor also implements
		/// IHighLevelHeaderDiscoveryTipProvider. isNew is true when the missing list differs
		/// element by element from the array seen last time, and that array is then replaced.
		/// </summary>
		private void UpdateHighLevelTip()
		{
			ProvideCachedSettingsAccessor();
			var provider = (_CachedSettingsAccessor?.BuildSettingsAccessor as IHighLevelHeaderDiscoveryTipProvider);
			if (provider != null)
			{
				var missing = MissingHeaders.Files.ToArray();
				var isNew = !missing.SequenceEqual(_LastCheckedMissingHeaders.EnsureNotNull());
				if (isNew)
					_LastCheckedMissingHeaders = missing;
				HighLevelTip = provider.TryGetHighLevelHeaderDiscoveryTip(missing, isNew);
			}
		}

		/// <summary>
		/// Creates the locator on first call and subscribes to its events. Each call then pushes
		/// the names of still-unresolved headers to it.
		/// </summary>
		public void UpdateRemoteFileLocator()
		{
			ProvideCachedSettingsAccessor();
			if (!_RemoteFileLocatorCreated)
			{
				_RemoteFileLocator = _CachedSettingsAccessor?.BuildSettingsAccessor?.TryCreateRemoteFileLocator();
				if (_RemoteFileLocator != null)
				{
					_RemoteFileLocator.PropertyChanged += _RemoteFileLocator_PropertyChanged;
					_RemoteFileLocator.BackgroundRepairCompleted += _RemoteFileLocator_BackgroundRepairCompleted;
				}

				_RemoteFileLocatorCreated = true;
			}

			_RemoteFileLocator?.SetMissingHeaderFileList(MissingHeaders.Files.Where(h => h.ResolvedPath == null).Select(h => h.Name).ToArray());
		}

		/// <summary>
		/// A repair that asks for reattaching reloads the whole project on the UI thread; any other
		/// repair reparses only this file.
		/// </summary>
		private void _RemoteFileLocator_BackgroundRepairCompleted(object sender, BackgroundRepairCompleteEventArgs e)
		{
			if (e.ReattachToProject)
				ServiceHost.RunOnUIThread(() => SourceFile.CodeEngine.BackendObject.ReattachToProject(SourceFile.CodeEngine.ProjectPath));
			else
				SourceFile.ForceReparse();
		}

		/// <summary>
		/// Mirrors locator properties into this model's bindable properties. DiscoveryStatus needs
		/// only a notification, because StatusText reads it directly.
		/// </summary>
		private void _RemoteFileLocator_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(_RemoteFileLocator.DiscoveryStatus):
					OnPropertyChanged(nameof(StatusText));
					break;
				case nameof(_RemoteFileLocator.DiscoveredFiles):
					// The first time the locator reports files, the view switches to Files; later
					// updates keep the current view.
					var hadFiles = DiscoveredRemoteItems != null;
					DiscoveredRemoteItems = _RemoteFileLocator?.DiscoveredFiles;
					if (!hadFiles && DiscoveredDirectories != null)
						ViewMode = HeaderDiscoveryViewMode.Files;
					break;
				case nameof(_RemoteFileLocator.RepairStatus):
					RepairStatus = _RemoteFileLocator?.RepairStatus;
					break;
				case nameof(_RemoteFileLocator.Hint):
					RemoteFileLocatorHint = _RemoteFileLocator?.Hint;
					break;
			}
		}

		/// <summary>
		/// Counts entries for automated tests: every directory-list entry, including suggested
		/// changes, and headers with and without a resolved path.
		/// </summary>
		public HeaderDiscoveryStateSnapshot GetHeaderDiscoveryStateForTesting() => new HeaderDiscoveryStateSnapshot
		{
			DiscoveredDirectoryCount = DiscoveredDirectories.Directories.Count(),
			UnresolvedHeaderCount = MissingHeaders.Files.Count(h => h.ResolvedPath == null),
			ResolvedHeaderCount = MissingHeaders.Files.Count(h => h.ResolvedPath != null)
		};

		/// <summary>
		/// A failure is logged and leaves the accessor null, so callers must check for null.
		/// </summary>
		private void ProvideCachedSettingsAccessor()
		{
			try
			{
				if (_CachedSettingsAccessor == null)
					_CachedSettingsAccessor = SourceFile.ServiceObject.ProjectManager.GetProjectSettingsAccessor(SourceFile.CodeEngine.ProjectPath);
			}
			catch (Exception e)
			{
				SourceFile.CodeEngine.HeaderDiscoveryLog.Report(e, "while trying to create a settings accessor for the project");
			}
		}

		/// <summary>
		/// Returns the referring file, with corrected casing, and the line of the include. It
		/// returns null when there is no referring file, when no line info is found, or when any
		/// exception occurs.
		/// </summary>
		MissingHeaderFile.FileInclusionPoint ResolveInclusionPoint(HeaderDiscoveryState.MissingFileRecord f)
		{
			try
			{
				if (String.IsNullOrEmpty(f.ReferringFile))
					return null;

				var points = SourceFile.CodeEngine.GetLineInfos(f.ReferringFile, new[] { f.PosInReferringFile });
				var point = points?.FirstOrDefault();
				if (point.HasValue)
					return new MissingHeaderFile.FileInclusionPoint(CppLanguageServiceObject.GetPathWithCorrectCasing(f.ReferringFile), point.Value.LineNumber);
			}
			catch
			{
			}

			return null;
		}

		/// <summary>
		/// DisableForProject writes Disabled into the project settings and the engine without
		/// cancelling the search. Other modes cancel the search, and RunInBackground cancels it
		/// persistently and also stores Silent mode. The discovery settings object is created if
		/// absent.
		/// </summary>
		public void Cancel(HeaderDiscoveryCancelMode mode)
		{
			try
			{
				if (mode == HeaderDiscoveryCancelMode.DisableForProject)
				{
					var handler = SourceFile.CodeEngine;
					var hProject = ServiceHost.SettingsManager.GetInstance().GetHierarchyForFile(handler?.ProjectPath);
					// Without a project hierarchy the method returns before changing the engine's
					// mode.
					if (hProject == null)
						return;
					using (var accessor = hProject.GetAccessor(true))
					{
						if (accessor.GetSettings().JalsaVio.ExtraSettings.DiscoverySettings == null)
							accessor.GetSettings().JalsaVio.ExtraSettings.DiscoverySettings = new HeaderDiscoverySettings();
						accessor.GetSettings().JalsaVio.ExtraSettings.DiscoverySettings.Mode = HeaderDiscoveryMode.Disabled;
					}
					handler.DiscoveryMode = HeaderDiscoveryMode.Disabled;
				}
				else
				{
					var persistent = mode == HeaderDiscoveryCancelMode.RunInBackground;
					SourceFile.CodeEngine?.CancelHeaderSearch(persistent);
					if (persistent)
					{
						var hProject = ServiceHost.SettingsManager.GetInstance().GetHierarchyForFile(SourceFile.CodeEngine?.ProjectPath);
						if (hProject != null)
							using (var accessor = hProject.GetAccessor(true))
							{
								if (accessor.GetSettings().JalsaVio.ExtraSettings.DiscoverySettings == null)
									accessor.GetSettings().JalsaVio.ExtraSettings.DiscoverySettings = new HeaderDiscoverySettings();

								accessor.GetSettings().JalsaVio.ExtraSettings.DiscoverySettings.Mode = HeaderDiscoveryMode.Silent;
							}
					}
				}
			}
			catch(Exception ex)
			{
				CppLanguageServiceObject.ReportException(ex, true);
			}
		}

		/// <summary>
		/// Ignores one named header, or every currently unresolved one, for this session. When
		/// persistent is set, the names are also added to the project's stored ignored headers.
		/// </summary>
		public void IgnoreSourceFiles(string fileNameIfIgnoringSpecificFile, bool persistent)
		{
			try
			{
				var w = SourceFile?.CodeEngine;
				if (w == null)
					return;
				string[] ignored; 
				if (!string.IsNullOrEmpty(fileNameIfIgnoringSpecificFile))
					ignored = new[] {fileNameIfIgnoringSpecificFile};
				else
					ignored = _UnresolvedFileNames;

				// The first argument selects headers here; IgnoreDirectory passes false for
				// directories.
				w.UpdateIgnoredHeaders(true, ignored, true);
				if (persistent)
				{
					var hProject = ServiceHost.SettingsManager.GetInstance().GetHierarchyForFile(w?.ProjectPath);
					if (hProject != null)
						using (var accessor = hProject.GetAccessor(true))
							accessor.GetSettings().JalsaVio.ExtraSettings.DiscoverySettings.IgnoredHeaders = CollectionHelpers.Combine(new IEnumerable<string>[] { accessor.GetSettings().JalsaVio.ExtraSettings.DiscoverySettings.IgnoredHeaders, ignored }).ToArray();
				}
			}
			catch (Exception ex)
			{
				CppLanguageServiceObject.ReportException(ex, true);
			}
		}

		string[] _UnresolvedFileNames;

		public void ResetCacheAndRetry()
		{
			try
			{
				SourceFile?.CodeEngine?.RetryHeaderDiscovery();
			}
			catch (Exception ex)
			{
				CppLanguageServiceObject.ReportException(ex, true);
			}
		}

		public void AddNewSearchDirectory(string dir, bool recursive)
		{
			try
			{
				SourceFile?.CodeEngine?.AddHeaderDiscoveryDirectory(dir, recursive);
			}
			catch (Exception ex)
			{
				CppLanguageServiceObject.ReportException(ex, true);
			}
		}

		public void IgnoreDirectory(string dir, bool persistent)
		{
			try
			{
				var w = SourceFile.CodeEngine;
				if (w == null)
					return;
				w.UpdateIgnoredHeaders(false, new[] {dir }, true);
				if (persistent)
				{
					var hProject = ServiceHost.SettingsManager.GetInstance().GetHierarchyForFile(w?.ProjectPath);
					if (hProject != null)
						using (var accessor = hProject.GetAccessor(true))
							accessor.GetSettings().JalsaVio.ExtraSettings.DiscoverySettings.IgnoredDirs = CollectionHelpers.Combine(new IEnumerable<string>[] { accessor.GetSettings().JalsaVio.ExtraSettings.DiscoverySettings.IgnoredDirs, new[] { dir } }).ToArray();
				}

			}
			catch (Exception ex)
			{
				CppLanguageServiceObject.ReportException(ex, true);
			}
		}

		/// <summary>
		/// Returns the supported ways of adding directories for this file. Failures become a single
		/// Error entry that carries the exception message.
		/// </summary>
		public DiscoveredHeaderDirectoryAddContext[] DirectoryAddContexts
		{
			get
			{
				if (_CachedDirectoryAddContexts != null)
					return _CachedDirectoryAddContexts;

				try
				{
					ProvideCachedSettingsAccessor();
					if (_CachedSettingsAccessor?.BuildSettingsAccessor == null)
						throw new Exception("Failed to access project settings");

					return _CachedDirectoryAddContexts = _CachedSettingsAccessor.BuildSettingsAccessor.GetSupportedAddContexts(SourceFile.FilePath);
				}
				catch (Exception e)
				{
					return _CachedDirectoryAddContexts = new DiscoveredHeaderDirectoryAddContext[]
					{
						new DiscoveredHeaderDirectoryAddContext.Error(e.Message)
					};
				}
			}
		}

		/// <summary>
		/// Checked include-path entries go to the build settings as include directories, and
		/// checked suggested changes are applied through the settings accessor.
		/// </summary>
		public void AddSelectedDirectoriesToSettings(DiscoveredHeaderDirectoryAddContext context)
		{
			try
			{
				ProvideCachedSettingsAccessor();
				if (_CachedSettingsAccessor != null)
				{
					var r = DiscoveredDirectories.Directories?.Where(dir => dir.IsChecked).EnsureNotNull();
					_CachedSettingsAccessor.BuildSettingsAccessor?.AddIncludeDirectories(r.OfType<DiscoveredIncludePath>().Select(d => d.Directory), context);

					_CachedSettingsAccessor.ApplyConfigurationChanges(r.OfType<SuggestedConfigurationChange>());
				}
			}
			catch (Exception ex)
			{
				CppLanguageServiceObject.ReportException(ex, true);
			}
		}

		/// <summary>
		/// Asks the remote locator to repair only the discovered remote items the user has checked.
		/// </summary>
		public void CommitSuggestions()
		{
			_RemoteFileLocator?.RepairSelectedItems(DiscoveredRemoteItems?.DiscoveredItems?.Where(i => i.IsChecked).ToArray());
		}

		public IntelliSenseSetupProgressObject RepairStatus
		{
			get => _RepairStatus;
			set
			{
				_RepairStatus = value;
				OnPropertyChanged(nameof(RepairStatus));
			}
		}

		public RemoteFileLocatorHint RemoteFileLocatorHint
		{
			get => _RemoteFileLocatorHint;
			set
			{
				_RemoteFileLocatorHint = value;
				OnPropertyChanged(nameof(RemoteFileLocatorHint));
			}
		}

		/// <summary>
		/// Moves the HighLevelFixAttempted subscription from the old tip to the new one; setting
		/// the same tip again does nothing.
		/// </summary>
		public IHighLevelHeaderDiscoveryTip HighLevelTip
		{
			get => _HighLevelTip;
			set
			{
				if (_HighLevelTip == value)
					return;
				if (_HighLevelTip != null)
					_HighLevelTip.HighLevelFixAttempted -= Value_HighLevelFixAttempted;
				_HighLevelTip = value;
				if(value != null)
					value.HighLevelFixAttempted += Value_HighLevelFixAttempted;
				OnPropertyChanged(nameof(HighLevelTip));
			}
		}

		/// <summary>
		/// Any attempted fix from the tip triggers a reparse of this file.
		/// </summary>
		private void Value_HighLevelFixAttempted(object sender, EventArgs e)
		{
			SourceFile.ForceReparse();
		}

		/// <summary>
		/// The locator's status, when present, takes priority over the text built by
		/// UpdateIfNeeded.
		/// </summary>
		public string StatusText => _RemoteFileLocator?.DiscoveryStatus ?? _StatusText;

		/// <summary>
		/// Raises a notification only when the text actually changes.
		/// </summary>
		private void SetNormalStatusText(string value)
		{
			if (_StatusText == value)
				return;
			_StatusText = value;
			OnPropertyChanged(nameof(StatusText));
		}

		

		/// <summary>
		/// Also notifies AvailableViewModes, because that list depends on this value.
		/// </summary>
		public DiscoveredRemoteFilesSummary DiscoveredRemoteItems
		{
			get => _DiscoveredRemoteItems;
			set
			{
				_DiscoveredRemoteItems = value;
				OnPropertyChanged(nameof(DiscoveredRemoteItems));
				OnPropertyChanged(nameof(AvailableViewModes));
			}
		}

		/// <summary>
		/// Files is offered only once remote items have been discovered.
		/// </summary>
		public HeaderDiscoveryViewMode[] AvailableViewModes => _DiscoveredRemoteItems != null ? new[] {HeaderDiscoveryViewMode.Files, HeaderDiscoveryViewMode.RemoteItems, HeaderDiscoveryViewMode.Directories} : new[] {HeaderDiscoveryViewMode.RemoteItems, HeaderDiscoveryViewMode.Directories};

		public bool IsActiveSearchInProgress
		{
			get => _IsActiveSearchInProgress;
			set
			{
				if (_IsActiveSearchInProgress == value)
					return;
				_IsActiveSearchInProgress = value;
				OnPropertyChanged(nameof(IsActiveSearchInProgress));
			}
		}

		public string ReviewButtonText
		{
			get => _ReviewButtonText;
			set
			{
				if (_ReviewButtonText == value)
					return;
				_ReviewButtonText = value;
				OnPropertyChanged(nameof(ReviewButtonText));
			}
		}

		string _ReviewButtonText;
		DiscoveredRemoteFilesSummary _DiscoveredRemoteItems;
		bool _IsActiveSearchInProgress;

		public HeaderDiscoveryViewMode ViewMode
		{
			get => _ViewMode;
			set
			{
				_ViewMode = value;
				OnPropertyChanged(nameof(ViewMode));
			}
		}

		DiscoveredIncludePath SelectedDiscoveredPath;
		private IRemoteFileLocator _RemoteFileLocator;
	}
}
