/*
 * Tracks the progress and errors of running operations and exposes one current Status for binding
 * through PropertyChanged. Callers open a scope through BeginTrackingProgress, which joins a list
 * sorted by priority. Each progress report, attached exception or disposal recomputes the shown
 * status from that list, falling back to sticky errors. A scope that ends with an error leaves it
 * behind as a sticky error under its key. Cancellation bumps a generation counter that each scope
 * compares against its own snapshot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace MeldeTia
{
    public class OperationStatusReporter : IDisposable, INotifyPropertyChanged
    {
        private StatusBase _NonDismissableStatus;
        /// <summary>
        /// Advanced by each cancel. Scopes copy it when created and report abort once it has grown
        /// past their copy.
        /// </summary>
        private int _CancellationGeneration;
        private StatusBase _Status;
        private readonly List<Scope> _ActiveScopes = new List<Scope>();
        /// <summary>
        /// Shared key for scopes started without one, so their errors still land in the sticky
        /// dictionary.
        /// </summary>
        private readonly object _DefaultErrorKey = new object();
        private readonly Dictionary<object, StatusBase.Error> _StickyErrors = new Dictionary<object, StatusBase.Error>();
        private bool _Disposed;
        /// <summary>
        /// Source of scope serial numbers. Among scopes of equal priority, the higher serial (newer
        /// scope) sorts first.
        /// </summary>
        private int _LastSerialNumber;

        public OperationStatusReporter()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<string> DebugLineHandler;
        void ReportDebugLine(string line) => DebugLineHandler?.Invoke(line);

        /// <summary>
        /// The shown status is the first non-null scope status in the sorted list, meaning highest
        /// priority then newest. If no scope has one, it is the last entry of the sticky
        /// dictionary, otherwise null. The list lock also guards _StickyErrors.
        /// </summary>
        void UpdateActiveStatus()
        {
            lock (_ActiveScopes)
            {
                var active = _ActiveScopes.Select(s => s.Status).Where(s => s != null).FirstOrDefault();
                if (active != null)
                    Status = active;
                else
                {
                    var lastSticky = _StickyErrors.LastOrDefault().Value;
                    if (lastSticky != null)
                        Status = lastSticky;
                    else
                        Status = null;
                }
            }
        }

        /// <summary>
        /// A non-null key stores a dismissable error, which a later scope with the same key or a
        /// cancel with no active scopes removes. A null key instead sets the separate
        /// non-dismissable status, which nothing in this class clears.
        /// </summary>
        public void AttachStickyError(object keyIfDismissable, Exception ex)
        {
            if (keyIfDismissable != null)
            {
                lock (_ActiveScopes)
                {
                    // Overwrites any earlier error held under the same key.
                    _StickyErrors[keyIfDismissable] = new StatusBase.Error(ex, true);
                }

                UpdateActiveStatus();
            }
            else
                NonDismissableStatus = new StatusBase.Error(ex, false);
        }

        public StatusBase NonDismissableStatus
        {
            get => _NonDismissableStatus;
            private set
            {
                _NonDismissableStatus = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NonDismissableStatus)));
            }
        }

        class Scope : IDebugLogSink, IProgressReporter2, IDisposable
        {
            private readonly OperationStatusReporter _Reporter;
            public readonly object Key;
            public readonly int Priority;
            private readonly int _SerialNumber;
            private readonly int _CancellationGeneration;
            private StatusBase.Progress _Progress;
            private StatusBase.Error _Error;

            public Scope(OperationStatusReporter reporter, string initialMessage, object key, int priority)
            {
                _Reporter = reporter;
                // A null key falls back to the reporter's shared default key.
                Key = key ?? reporter._DefaultErrorKey;
                Priority = priority;
                // Interlocked keeps serials distinct when scopes are created concurrently.
                _SerialNumber = Interlocked.Increment(ref reporter._LastSerialNumber);
                _CancellationGeneration = reporter._CancellationGeneration;
                if (initialMessage != null)
                    _Progress = new StatusBase.Progress(initialMessage, Double.NaN);
                lock (reporter._ActiveScopes)
                {
                    // Starting a scope clears any leftover sticky error with the same key.
                    reporter._StickyErrors.Remove(Key);
                    reporter._ActiveScopes.Add(this);
                    // The sort is descending: a priority 1 scope precedes a priority 0 one. For
                    // two priority 0 scopes with serials 3 and 5, serial 5 comes first.
                    reporter._ActiveScopes.Sort((x, y) =>
                    {
                        if (x.Priority != y.Priority)
                            return -(x.Priority.CompareTo(y.Priority));
                        return -(x._SerialNumber.CompareTo(y._SerialNumber));
                    });
                }

                reporter.UpdateActiveStatus();
            }

            /// <summary>
            /// True after disposal or after any cancel since creation. For example, a snapshot of 2
            /// and a current generation of 3 give true.
            /// </summary>
            public bool AbortRequested => _Reporter._Disposed || (_Reporter._CancellationGeneration > _CancellationGeneration);

            /// <summary>
            /// An attached error takes precedence over progress for the same scope.
            /// </summary>
            public StatusBase Status
            {
                get
                {
                    if (_Error != null)
                        return _Error;
                    if (_Progress != null)
                        return _Progress;
                    return null;
                }
            }

            public void AttachException(Exception ex)
            {
                _Error = new StatusBase.Error(ex);
                _Reporter.UpdateActiveStatus();
            }

            public void ReportDebugLine(string line) => _Reporter?.ReportDebugLine(line);

            /// <summary>
            /// An error still attached at disposal is moved into the sticky dictionary, so it stays
            /// visible after the scope ends.
            /// </summary>
            public void Dispose()
            {
                lock (_Reporter._ActiveScopes)
                {
                    _Reporter._ActiveScopes.Remove(this);
                    if (_Error != null)
                        _Reporter._StickyErrors[Key] = _Error;
                }
                _Reporter.UpdateActiveStatus();
            }

            public void ReportProgress(string text, double? progress = null)
            {
                // A missing progress value is stored as NaN, the same value the initial message
                // uses.
                _Progress = new StatusBase.Progress(text, progress ?? Double.NaN);
                _Reporter.UpdateActiveStatus();
            }
        }

        public IDebugLogSink BeginTrackingProgress(string initialMessage, object key = null, int priority = 0)
        {
            return new Scope(this, initialMessage, key, priority);
        }

        /// <summary>
        /// Cancels everything first and then marks the reporter disposed, so every scope's
        /// AbortRequested stays true from then on.
        /// </summary>
        public void Dispose()
        {
            CancelOperationsOrDismissErrors();
            _Disposed = true;
        }

        public StatusBase Status
        {
            get => _Status;
            private set
            {
                // The reference check skips the notification when UpdateActiveStatus picks the
                // same object again.
                if (ReferenceEquals(value, _Status))
                    return;
                _Status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }

        /// <summary>
        /// Always advances the generation, aborting every live scope. Only when no scope is active
        /// does it also drop one sticky error: the dictionary's last entry, the same one
        /// UpdateActiveStatus falls back to.
        /// </summary>
        public void CancelOperationsOrDismissErrors()
        {
            Interlocked.Increment(ref _CancellationGeneration);
            lock (_ActiveScopes)
            {
                if (_ActiveScopes.Count == 0)
                {
                    var lastSticky = _StickyErrors.LastOrDefault();
                    // When the dictionary is empty, the default pair has a null Key, so nothing is
                    // removed.
                    if (lastSticky.Key != null)
                        _StickyErrors.Remove(lastSticky.Key);
                }
            }

            UpdateActiveStatus();
        }

        public abstract class StatusBase
        {
            /// <summary>
            /// Progress always passes true. Error passes its dismissable flag.
            /// </summary>
            public bool ShowCancelButton { get; }

            protected StatusBase(bool showCancelButton)
            {
                ShowCancelButton = showCancelButton;
            }

            public class Progress : StatusBase
            {
                public readonly string Message;
                public readonly double Value;

                public Progress(string message, double value) : base(true)
                {
                    Message = message;
                    Value = value;
                }
            }

            public class Error : StatusBase
            {
                public readonly Exception Exception;

                public Error(Exception exception, bool isDismissable = true) : base(isDismissable)
                {
                    Exception = exception;
                }
            }
        }
    }
}
