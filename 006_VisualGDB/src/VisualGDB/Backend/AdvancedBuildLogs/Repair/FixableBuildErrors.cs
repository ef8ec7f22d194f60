/*
 * Collects a project's undefined-symbol build errors, each with its candidate fix actions, and
 * groups those fixes for display and selection. ConsolidateFixActions merges fixes that share a
 * Key into one ConsolidatedFix covering every error it resolves. It also merges all fixes offered
 * for the same error into one MutuallyExclusiveFixGroup, whose SelectedRecord picks one of them.
 * Results are published through SuggestedFixes, and, like Error and AvailableFixes, they raise
 * property-change notifications. The object owns the project context passed to its internal
 * constructor and disposes it.
 */
using Dravidor;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Backend.AdvancedBuildLogs.Repair
{
    public class FixableBuildErrors: NotifyPropertyChangedImpl, IDisposable
    {
        /// <summary>
        /// Null when built through the error-only constructor, so Dispose and
        /// EmbeddedProjectSubsystem both guard it with null checks.
        /// </summary>
        internal readonly ProjectContext3 Context;
        public readonly IProjectConfiguration Project;

        private Exception _Error;

        public Exception Error
        {
            get { return _Error; }
            set
            {
                _Error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public readonly string ProjectName, SpecificTargetName;

        public string ProjectAndTarget
        {
            get
            {
                // A project "app" with target "Debug" gives "app (Debug)"; with a null or empty
                // target it gives just "app".
                if (string.IsNullOrEmpty(SpecificTargetName))
                    return ProjectName;
                return ProjectName + " (" + SpecificTargetName + ")";
            }
        }

        public class FixableErrorRecord: NotifyPropertyChangedImpl
        {
            public string Name { get; }

            /// <summary>
            /// The first offered fix counts as the best one; this is null when AvailableFixes is
            /// null or empty.
            /// </summary>
            public FixAction BestFix => _AvailableFixes?.FirstOrDefault();

            private FixAction[] _AvailableFixes;
            public FixAction[] AvailableFixes
            {
                get { return _AvailableFixes; }
                set
                {
                    _AvailableFixes = value;
                    OnPropertyChanged(nameof(AvailableFixes));
                    // BestFix is derived from the array, so bindings on it are notified here too.
                    OnPropertyChanged(nameof(BestFix));
                }
            }

            public FixableErrorRecord(string name)
            {
                Name = name;
            }

            public override string ToString()
            {
                return Name;
            }
        }

        public class UndefinedSymbolRecord: FixableErrorRecord
        {
            public UndefinedSymbolRecord(string name) : base(name)
            {
            }
        }

        public UndefinedSymbolRecord[] UndefinedSymbols { get; }

        public struct FixDetail
        {
            public string Name
            {
                get; set;
            }
            public string Value
            {
                get; set;
            }

            public bool IsBoolean
            {
                get; set;
            }

            public bool BooleanValue
            {
                get; set;
            }
        }

        public abstract class FixAction
        {
            public string Summary { get; protected set; } = "found";
            public readonly object Key;
            /// <summary>
            /// Called at most once per ConsolidatedFix, through its cached Details property.
            /// </summary>
            public abstract FixDetail[] ComputeDetails();

            protected FixAction(object key)
            {
                Key = key;
            }

            /// <summary>
            /// The set passed in also contains this fix, so an implementation sees every fix that
            /// is to be applied alongside it.
            /// </summary>
            internal abstract void Apply(ProjectContext4 context, IProjectConfiguration project, HashSet<FixAction> allPendingFixesIncludingThisFix);
        }

        public class MutuallyExclusiveFixGroup : NotifyPropertyChangedImpl
        {
            public bool IsChecked
            {
                get { return _IsChecked; }
                set
                {
                    _IsChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
            /// <summary>
            /// Groups start checked.
            /// </summary>
            private bool _IsChecked = true;

            public HashSet<ConsolidatedFix> Records { get; } = new HashSet<ConsolidatedFix>();

            /// <summary>
            /// Fixes that resolve more errors come first, so the widest fix becomes the default
            /// selection.
            /// </summary>
            public IEnumerable<ConsolidatedFix> OrderedRecords => Records.OrderByDescending(r => r.FixableErrors.Count);
            public bool HasMultipleRecords => Records.Count > 1;

            private ConsolidatedFix _SelectedRecord;
            public ConsolidatedFix SelectedRecord
            {
                get
                {
                    // Defaults lazily to the first ordered record; once set, it is not recomputed
                    // if Records changes later.
                    if (_SelectedRecord == null)
                        _SelectedRecord = OrderedRecords.FirstOrDefault();
                    return _SelectedRecord;
                }
                set
                {
                    _SelectedRecord = value;
                    OnPropertyChanged(nameof(SelectedRecord));
                }
            }
        }

        public class ConsolidatedFix
        {
            public readonly FixAction Fix;
            public readonly HashSet<FixableErrorRecord> FixableErrors = new HashSet<FixableErrorRecord>();
            public MutuallyExclusiveFixGroup Group { get; private set; }
            /// <summary>
            /// For a fix resolving errors "a" and "b" this yields "Provides a, b.".
            /// </summary>
            public string ProvidedSymbolList => "Provides " + string.Join(", ", FixableErrors.ArraySelect(e => e.Name)) + ".";

            private FixDetail[] _Details;

            public ConsolidatedFix(FixAction fix, HashSet<MutuallyExclusiveFixGroup> groups)
            {
                Fix = fix;
                // Each new fix starts alone in its own group, registered in the shared set that
                // later becomes SuggestedFixes.
                Group = new MutuallyExclusiveFixGroup();
                groups.Add(Group);
                Group.Records.Add(this);
            }

            /// <summary>
            /// The result is cached after the first call; a null result is recomputed on the next
            /// access.
            /// </summary>
            public FixDetail[] Details => _Details ?? (_Details = Fix.ComputeDetails());

            public void MarkMutuallyExclusiveWith(ConsolidatedFix fixRecord, HashSet<MutuallyExclusiveFixGroup> groups)
            {
                // Already in the same group, including when a record is passed to itself, so
                // nothing needs merging.
                if (Group == fixRecord.Group)
                    return;
                var removedGroup = fixRecord.Group;

                // Moves every member of the other group into this one; the loop reads the removed
                // group's set while writing only to this group's set.
                foreach (var c in removedGroup.Records)
                {
                    c.Group = Group;
                    Group.Records.Add(c);
                }

                // The absorbed group is dropped so SuggestedFixes does not list it.
                groups.Remove(removedGroup);
            }

            public void AttachFixedError(FixableErrorRecord err)
            {
                FixableErrors.Add(err);
            }

            public override string ToString()
            {
                return Fix.ToString();
            }
        }

        public void ConsolidateFixActions()
        {
            Dictionary<object, ConsolidatedFix> dic = new Dictionary<object, ConsolidatedFix>();
            HashSet<MutuallyExclusiveFixGroup> groups = new HashSet<MutuallyExclusiveFixGroup>();
            foreach (var record in new FixableErrorRecord[][] { UndefinedSymbols })
            {
                // UndefinedSymbols is null when there were no symbols, so it is skipped.
                if (record == null)
                    continue;
                foreach (var err in record)
                {
                    ConsolidatedFix lastFixRecord = null;
                    // Each fix is merged into the previous fix's group. For example, if error A
                    // offers X and Y and error B offers Y and Z, then X, Y and Z end up in one
                    // group, with Y first because it resolves two errors.
                    foreach (var fix in err.AvailableFixes.EnsureNotNull())
                    {
                        // Fixes with equal Keys, even from different errors, map to one
                        // ConsolidatedFix, which collects each error it resolves.
                        var newFixRecord = dic.GetOrInsert(fix.Key, k => new ConsolidatedFix(fix, groups));
                        newFixRecord.AttachFixedError(err);
                        lastFixRecord?.MarkMutuallyExclusiveWith(newFixRecord, groups);
                        lastFixRecord = newFixRecord;
                    }
                }
            }

            // Holds one entry per group that survived merging; it is empty when there are no
            // undefined symbols.
            SuggestedFixes = groups.ToArray();
        }
        public MutuallyExclusiveFixGroup[] SuggestedFixes
        {
            get
            {
                return _SuggestedFixes;
            }
            private set
            {
                _SuggestedFixes = value;
                OnPropertyChanged(nameof(SuggestedFixes));
            }
        }

        MutuallyExclusiveFixGroup[] _SuggestedFixes;

        public FixableBuildErrors(string shortProjectName, Exception ex)
        {
            ProjectName = shortProjectName;
            // Error-only form: Context and UndefinedSymbols stay null, so ConsolidateFixActions
            // yields an empty array and Dispose does nothing.
            Error = ex;
        }

        internal FixableBuildErrors(string shortProjectName, ProjectContext3 ctx, IProjectConfiguration prj, string specificTargetName, IEnumerable<string> undefinedSymbols)
        {
            Context = ctx;
            Project = prj;
            ProjectName = shortProjectName;
            SpecificTargetName = specificTargetName;
            UndefinedSymbols = undefinedSymbols?.ArraySelect(s => new UndefinedSymbolRecord(s));
            // An empty list is normalized to null, so null alone signals that there are no
            // undefined symbols.
            if (UndefinedSymbols?.Length == 0)
                UndefinedSymbols = null;
        }

        public void Dispose()
        {
            // Releases the context this object was given.
            Context?.Dispose();
        }

        /// <summary>
        /// Null when there is no Context.
        /// </summary>
        internal EmbeddedProjectSubsystem EmbeddedProjectSubsystem => Context?.GetBackendAs<EmbeddedProjectSubsystem>();
    }
}
