/*
 * Tracks one build, rebuild, clean or configure run across several projects and keeps bindable
 * status text for it. OnProjectBuildStarting hands each project a ProjectBuildMonitor. The monitor
 * adds itself to and removes itself from the set of projects being built, and asks the summary to
 * recompute Status and SummaryLine when it starts and when it finishes. After Complete,
 * UpdateStatus sorts the finished projects into succeeded, failed and skipped.
 * OutputStatisticsToLog writes the same counts, plus one line per project, to a build log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Backend.AdvancedBuildLogs
{
    public class AdvancedBuildSummary : NotifyPropertyChangedImpl
    {
        public readonly SimpleBuildOperationType OperationType;
        /// <summary>
        /// Captured when the object is created, so every elapsed time shown or logged is measured
        /// from here, not from the first project start.
        /// </summary>
        public readonly DateTime StartTime = DateTime.Now;

        /// <summary>
        /// Monitors keyed by project file name without extension, so two project paths with the
        /// same file name map to one key. Also the lock for creating and enumerating monitors.
        /// </summary>
        private Dictionary<string, ProjectBuildMonitor> _MonitorsByShortName = new Dictionary<string, ProjectBuildMonitor>();
        /// <summary>
        /// Monitors between OnBuildStarting and OnProjectBuilt; its count drives the in-progress
        /// summary line. Guarded by a lock on itself because the monitors change it.
        /// </summary>
        private HashSet<ProjectBuildMonitor> _CurrentlyBuiltProjects = new HashSet<ProjectBuildMonitor>();

        bool _ShowMemoryExplorerLink;
        AdvancedBuildStatus _Status;
        string _SummaryLine = "Preparing for build...";
        bool _Completed;

        public AdvancedBuildSummary(SimpleBuildOperationType operationType, bool isCreatedImplicitly)
        {
            OperationType = operationType;
            IsImplicit = isCreatedImplicitly;
        }

        public bool IsImplicit { get; }

        static string FormatOperationName(SimpleBuildOperationType type)
        {
            switch (type)
            {
                case SimpleBuildOperationType.Build:
                    return "Build";
                case SimpleBuildOperationType.Rebuild:
                    return "Rebuild";
                case SimpleBuildOperationType.Clean:
                    return "Clean";
                case SimpleBuildOperationType.Configure:
                    return "Configuration";
                default:
                    return "Build";
            }
        }

        static string FormatOngoingOperation(SimpleBuildOperationType type)
        {
            switch (type)
            {
                case SimpleBuildOperationType.Build:
                    return "Building";
                case SimpleBuildOperationType.Rebuild:
                    return "Rebuilding";
                case SimpleBuildOperationType.Clean:
                    return "Cleaning";
                case SimpleBuildOperationType.Configure:
                    return "Configuring";
                default:
                    return "Building";
            }
        }

        public IBuildEventListener OnProjectBuildStarting(SimpleBuildOperationType operationType, string projectName)
        {
            // A null name yields no listener, so nothing is tracked for that project.
            if (projectName == null)
                return null;
            // The lock stays held while the monitor is started. UpdateStatus takes this same lock
            // once completed, which works because C# locks are re-entrant on the same thread.
            lock (_MonitorsByShortName)
            {
                var ret = _MonitorsByShortName.GetOrInsert(PathHelper.GetFileNameWithoutExtension(projectName), n => new ProjectBuildMonitor(this, projectName));
                ret.OnBuildStarting(operationType);
                return ret;
            }
        }

        public void Complete()
        {
            // The flag must be set before UpdateStatus so that final counts, not the in-progress
            // text, are computed. The link appears only if RequestMemoryExplorerWhenDone was
            // called before this.
            _Completed = true;
            UpdateStatus();
            if (_ShowMemoryExplorerWhenDone)
                ShowMemoryExplorerLink = true;
        }

        public bool ShowMemoryExplorerLink
        {
            get
            {
                return _ShowMemoryExplorerLink;
            }
            set
            {
                _ShowMemoryExplorerLink = value;
                OnPropertyChanged("ShowMemoryExplorerLink");
            }
        }

        public AdvancedBuildStatus Status
        {
            get
            {
                return _Status;
            }
            private set
            {
                // Notifies only on a real change, whereas SummaryLine and TimeSuffix notify on
                // every assignment.
                if (_Status == value)
                    return;
                _Status = value;
                OnPropertyChanged("Status");
            }
        }

        public string SummaryLine
        {
            get
            {
                return _SummaryLine;
            }
            set
            {
                _SummaryLine = value;
                OnPropertyChanged("SummaryLine");
            }
        }

        string _TimeSuffix;
        string _ElapsedTimeText;

        bool _ShowMemoryExplorerWhenDone;

        public string TimeSuffix
        {
            get { return _TimeSuffix; }
            set
            {
                _TimeSuffix = value;
                OnPropertyChanged("TimeSuffix");
            }
        }

        public string ElapsedTimeText { get { return _ElapsedTimeText; } private set { if (StringComparer.CurrentCultureIgnoreCase.Equals(_ElapsedTimeText, value)) return; _ElapsedTimeText = value; OnPropertyChanged("ElapsedTimeText"); } }

        /// <summary>
        /// Shows hours only once a full hour has passed: 1 h 2 min 5 s gives "01:02:05", 59 min 30
        /// s gives "59:30" and zero gives "00:00". The short form takes TotalMinutes, so minutes
        /// are not wrapped.
        /// </summary>
        static string FormatTimeSpan(TimeSpan elapsed)
        {
            if ((int)elapsed.TotalHours > 0)
                return string.Format("{0:d2}:{1:d2}:{2:d2}", (int)elapsed.TotalHours, elapsed.Minutes, elapsed.Seconds);
            else
                return string.Format("{0:d2}:{1:d2}", (int)elapsed.TotalMinutes, elapsed.Seconds);
        }

        static string FormatOperationVerb(SimpleBuildOperationType type)
        {
            switch (type)
            {
                case SimpleBuildOperationType.Rebuild:
                    return "rebuilt";
                case SimpleBuildOperationType.Clean:
                    return "cleant";
                case SimpleBuildOperationType.Configure:
                    return "configured";
                default:
                    return "built";
            }
        }

        static string FormatSkippedOperationVerb(SimpleBuildOperationType type)
        {
            switch (type)
            {
                case SimpleBuildOperationType.Rebuild:
                    return "rebuilding";
                case SimpleBuildOperationType.Clean:
                    return "cleaning";
                case SimpleBuildOperationType.Configure:
                    return "configuring";
                default:
                    return "building";
            }
        }

        public void RefreshTimeSuffix()
        {
            // Each property reads DateTime.Now separately, so the two texts can differ by a second
            // at a boundary. TimeSuffix carries a leading space.
            TimeSuffix = " (" + FormatTimeSpan(DateTime.Now - StartTime) + ")";
            ElapsedTimeText = "(" + FormatTimeSpan(DateTime.Now - StartTime) + ")";
        }

        private void UpdateStatus()
        {
            if (!_Completed)
            {
                Status = AdvancedBuildStatus.Building;
                // A single project is named directly; any other count, including zero between
                // projects, is pluralized.
                lock (_CurrentlyBuiltProjects)
                    SummaryLine = FormatOngoingOperation(OperationType) + " " + (_CurrentlyBuiltProjects.Count == 1 ? _CurrentlyBuiltProjects.First().ShortName : SizeFormatter.Pluralize(_CurrentlyBuiltProjects.Count, "project", false)) + "...";
                return;
            }
            else
            {
                int succeeded = 0, failed = 0, skipped = 0;
                string lastName = null;
                // Monitors whose Succeeded is still null are left out of all three counts. A
                // successful project that never received lines or a start event counts as skipped.
                // lastName ends as the last counted monitor in dictionary order, which matters
                // only when exactly one was counted.
                lock (_MonitorsByShortName)
                    foreach (var m in _MonitorsByShortName.Values)
                        if (m.Succeeded != null)
                        {
                            if (!m.Succeeded.Value)
                                failed++;
                            else if (!m.LinesReceived)
                                skipped++;
                            else
                                succeeded++;
                            lastName = m.ShortName;
                        }

                string timeSuffix = FormatTimeSpan(DateTime.Now - StartTime);
                // One failure marks the whole run Failed; a run with zero counted projects still
                // reports Succeeded.
                Status = failed > 0 ? AdvancedBuildStatus.Failed : AdvancedBuildStatus.Succeeded;
                // With one counted project the line names it. With more, it lists the succeeded
                // and failed counts and adds the skipped count only when it is nonzero.
                if (succeeded + failed + skipped == 0)
                    SummaryLine = "No projects " + FormatOperationVerb(OperationType) + ".";
                else if (succeeded + failed + skipped == 1)
                {
                    if (succeeded > 0)
                        SummaryLine = "Successfully " + FormatOperationVerb(OperationType) + " " + lastName + " in " + timeSuffix + ".";
                    else if (skipped > 0)
                        SummaryLine = "Skipped " + FormatSkippedOperationVerb(OperationType) + " " + lastName + " in " + timeSuffix + ".";
                    else
                        SummaryLine = "Failed to " + FormatNegativeOperationVerb(OperationType) + " " + lastName + " in " + timeSuffix + ".";
                }
                else
                {
                    string noun = "projects";
                    string skippedSuffix = "";
                    if (skipped > 0)
                        skippedSuffix = ", " + SizeFormatter.Pluralize(skipped, noun, false);
                    SummaryLine = "Successfully " + FormatOperationVerb(OperationType) + " " + SizeFormatter.Pluralize(succeeded, noun, false) + ", " + SizeFormatter.Pluralize(failed, noun, false) + " failed" + skippedSuffix + " in " + timeSuffix + ".";
                }
            }
        }

        private static string FormatNegativeOperationVerb(SimpleBuildOperationType type)
        {
            switch (type)
            {
                case SimpleBuildOperationType.Rebuild:
                    return "rebuild";
                case SimpleBuildOperationType.Clean:
                    return "clean";
                case SimpleBuildOperationType.Configure:
                    return "configure";
                default:
                    return "build";
            }
        }

        public enum AdvancedBuildStatus { Building, Succeeded, Failed };

        public void OutputStatisticsToLog(AdvancedBuildLog log)
        {
            int succeeded = 0, failed = 0, skipped = 0;
            ProjectBuildMonitor[] monitors;

            // Only the snapshot is taken under the lock; counting and writing run on the copy.
            lock (_MonitorsByShortName)
                monitors = _MonitorsByShortName.Values.ToArray();

            foreach (var m in monitors)
                if (m.Succeeded is bool t)
                {
                    if (!t)
                        failed++;
                    else if (!m.LinesReceived)
                        skipped++;
                    else
                        succeeded++;
                }

            // Fires whenever nothing succeeded or failed, even when no project was counted at all.
            // Only after that does the empty case return without writing.
            if (succeeded == 0 && failed == 0)
                log.OnAllProjectsSkipped();
            if (succeeded == 0 && failed == 0 && skipped == 0)
                return;

            // When only skipped projects exist, one explanatory line replaces the table.
            if (succeeded == 0 && failed == 0)
            {
                log.AppendLine(new BuildCommand("No VisualKernel projects were built at this time. If this is not expected, try rebuilding the solution.", UpdateMode.Auto, default(SourceLocation4)), null, null, null, null);
                return;
            }

            log.AppendLine(new BuildCommand("", UpdateMode.Auto, default(SourceLocation4)), null, null, null, null);
            log.AppendLine(new BuildCommand("========== Project " + FormatOperationName(OperationType) + " Summary ==========", UpdateMode.Auto, default(SourceLocation4)), null, null, null, null);
            // The padding width is the longest short name. monitors cannot be empty here, because
            // at least one project was counted. Monitors without an outcome still get a table row,
            // though they are not in the totals.
            var nameWidth = monitors.Max(s => PathHelper.GetFileNameWithoutExtension(s.ShortName).Length);
            foreach (var m in monitors)
                log.AppendLine(new BuildCommand("    " + m.ShortName.PadRight(nameWidth + 1) + " " + m.StatusSummary, UpdateMode.Auto, default(SourceLocation4)), null, null, null, null);
            log.AppendLine(new BuildCommand($"========== {FormatOperationName(OperationType)}: {succeeded} Succeeded, {failed} Failed, {skipped} Skipped ==========", UpdateMode.Auto, default(SourceLocation4)), null, null, null, null);
        }

        public void RequestMemoryExplorerWhenDone()
        {
            _ShowMemoryExplorerWhenDone = true;
        }

        /// <summary>
        /// Listener given to the build for one project. It records timing and outcome and pushes
        /// each change back to the owning summary.
        /// </summary>
        class ProjectBuildMonitor : IBuildEventListener
        {
            AdvancedBuildSummary _Summary;
            readonly string _ProjectName;

            public DateTime BuildStartTime { get; private set; }
            /// <summary>
            /// Sums every start/finish pair on this monitor, so a project built more than once in a
            /// run reports the total.
            /// </summary>
            public TimeSpan TotalBuildTime { get; private set; }
            public SimpleBuildOperationType LastOperationType { get; private set; }

            /// <summary>
            /// Null until OnProjectBuilt runs; after that it holds the outcome of the most recent
            /// finished build.
            /// </summary>
            public bool? Succeeded { get; private set; }
            public string ShortName => PathHelper.GetFileNameWithoutExtension(_ProjectName);
            /// <summary>
            /// Minutes are not wrapped at an hour: 75 s renders as "01:15" and 2 h as "120:00".
            /// Without received lines the row reads "skipped", whatever the outcome.
            /// </summary>
            public string StatusSummary => LinesReceived ? $"{AdvancedBuildSummary.FormatOperationVerb(LastOperationType)} in {(int)TotalBuildTime.TotalMinutes:d2}:{TotalBuildTime.Seconds:d2}" : "skipped";

            public ProjectBuildMonitor(AdvancedBuildSummary summary, string projectName)
            {
                _Summary = summary;
                _ProjectName = projectName;
            }

            public void OnProjectBuilt(bool succeeded)
            {
                Succeeded = succeeded;
                // Measured from the BuildStartTime that OnBuildStarting sets, which must run first
                // for this to be the build's duration.
                TotalBuildTime += (DateTime.Now - BuildStartTime);
                lock (_Summary._CurrentlyBuiltProjects)
                    _Summary._CurrentlyBuiltProjects.Remove(this);
                // Called after the removal, so the in-progress line drops this project; once
                // Complete has run, this recomputes the final counts instead.
                _Summary.UpdateStatus();
            }

            /// <summary>
            /// Set by IncreaseLineCount or OnBuildStarted and never cleared, so it reflects
            /// activity at any time since creation, not just in the latest build.
            /// </summary>
            public bool LinesReceived { get; private set; }

            public void OnBuildStarting(SimpleBuildOperationType operationType)
            {
                BuildStartTime = DateTime.Now;
                LastOperationType = operationType;
                // The set is a HashSet, so a repeated start without a finish does not add the
                // monitor twice.
                lock (_Summary._CurrentlyBuiltProjects)
                    _Summary._CurrentlyBuiltProjects.Add(this);
                _Summary.UpdateStatus();
            }

            public void IncreaseLineCount()
            {
                LinesReceived = true;
            }

            public void OnBuildStarted()
            {
                LinesReceived = true;
            }
        }
    }
}
