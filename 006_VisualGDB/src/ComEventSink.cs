/// <summary>
/// Subscribes managed handlers to events of a COM object through its connection point, holding the
/// container only weakly. Each add_ method takes the instance lock, runs Init on first use to find
/// the connection point and create the entry list, then advises a new SinkEntry carrying that one
/// handler and keeps the returned cookie. Each remove_ method unadvises the first entry holding an
/// equal handler, and when that entry was the last one it releases the connection point and clears
/// the state so the next add runs Init again. Dispose unadvises every remaining entry and releases
/// the connection point.
/// </summary>
internal sealed class ComEventSink : EventSinkBase, System.IDisposable {
    /// <summary>
    /// Weak so this sink does not keep the container alive; Init reads Target each time it runs.
    /// </summary>
    private System.WeakReference containerReference;
    /// <summary>
    /// One SinkEntry per Advise call; null before the first add and again after the last removal or
    /// Dispose.
    /// </summary>
    private System.Collections.ArrayList sinks;
    /// <summary>
    /// Doubles as the initialized flag: the add_ methods call Init whenever this is null.
    /// </summary>
    private System.Runtime.InteropServices.ComTypes.IConnectionPoint connectionPoint;

    /// <summary>
    /// Must run under the instance lock, since callers check connectionPoint and then call this.
    /// </summary>
    private void Init() {
        System.Runtime.InteropServices.ComTypes.IConnectionPoint point = null;
        // The sixteen bytes form the interface identifier of the outgoing event interface
        // requested from the container.
        System.Guid guid = new System.Guid(new byte[] {
            162, 42, 17, 98, 228, 235, 207, 17, 165, 251, 0, 32, 175, 231, 41, 45
        });
        ((System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)this.containerReference.Target).FindConnectionPoint(ref guid, out point);
        // FindConnectionPoint fills point through its out parameter, and the field is set from it.
        this.connectionPoint = point;
        // A fresh list each time, so entries from before a release are never carried into a new
        // connection.
        this.sinks = new System.Collections.ArrayList();
    }

    /// <summary>
    /// Subscribes one SelectionChanged handler; every call makes its own Advise, so adding the same
    /// delegate twice yields two entries and two cookies.
    /// </summary>
    public void add_SelectionChanged(SelectionChangedHandler handler) {
        bool lockTaken = default;
        try {
            // The ref lockTaken overload lets the finally block exit only when the lock was really
            // acquired.
            System.Threading.Monitor.Enter(this, ref lockTaken);
            if (this.connectionPoint == null) {
                Init();
            }
            SinkEntry entry = new SinkEntry();
            int cookie = 0;
            // The entry itself is the sink object the COM source calls back; Advise returns the
            // cookie that identifies this connection.
            this.connectionPoint.Advise(entry, out cookie);
            // Flags holds the cookie that the remove_ methods and Dispose later pass to Unadvise.
            entry.Flags = cookie;
            entry.SelectionChangedHandler = handler;
            // Added only after Advise returns, so if Advise throws no unadvised entry is left in
            // the list.
            this.sinks.Add(entry);
        } finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// Unsubscribes the first entry whose SelectionChanged handler equals the given delegate; no
    /// match, or no list yet, leaves everything unchanged.
    /// </summary>
    public void remove_SelectionChanged(SelectionChangedHandler handler) {
        bool lockTaken = default;
        try {
            System.Threading.Monitor.Enter(this, ref lockTaken);
            if (this.sinks != null) {
                // Count is read before any removal; it bounds the scan and also tells whether the
                // matched entry was the only one.
                int count = this.sinks.Count;
                int index = 0;
                if (0 < count) {
                    do {
                        SinkEntry entry = (SinkEntry)this.sinks[index];
                        // Entries made by other add_ methods have this field null and are skipped;
                        // delegate Equals compares target and method.
                        if (entry.SelectionChangedHandler != null && entry.SelectionChangedHandler.Equals(handler)) {
                            this.sinks.RemoveAt(index);
                            // The cookie stored at add time ends this entry's connection with the
                            // COM source.
                            this.connectionPoint.Unadvise(entry.Flags);
                            // With three entries, count is 3, so the connection point stays for
                            // the remaining two; with one entry, count is 1 and teardown follows.
                            if (count > 1) {
                                break;
                            }
                            // Last subscriber gone: the connection point's COM reference is
                            // released.
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(this.connectionPoint);
                            this.connectionPoint = null;
                            // Nulling both fields makes the next add call Init and look the
                            // connection point up again.
                            this.sinks = null;
                            break;
                        }
                        index++;
                    } while (index < count);
                }
            }
        } finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// Same pattern as SelectionChanged, storing the handler in the EnumDoneHandler field.
    /// </summary>
    public void add_EnumDone(EnumDoneHandler handler) {
        bool lockTaken = default;
        try {
            System.Threading.Monitor.Enter(this, ref lockTaken);
            if (this.connectionPoint == null) {
                Init();
            }
            SinkEntry entry = new SinkEntry();
            int cookie = 0;
            this.connectionPoint.Advise(entry, out cookie);
            entry.Flags = cookie;
            entry.EnumDoneHandler = handler;
            this.sinks.Add(entry);
        } finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// Matches only on EnumDoneHandler, so an equal delegate added under another event is not
    /// removed here.
    /// </summary>
    public void remove_EnumDone(EnumDoneHandler handler) {
        bool lockTaken = default;
        try {
            System.Threading.Monitor.Enter(this, ref lockTaken);
            if (this.sinks != null) {
                int count = this.sinks.Count;
                int index = 0;
                if (0 < count) {
                    do {
                        SinkEntry entry = (SinkEntry)this.sinks[index];
                        if (entry.EnumDoneHandler != null && entry.EnumDoneHandler.Equals(handler)) {
                            this.sinks.RemoveAt(index);
                            this.connectionPoint.Unadvise(entry.Flags);
                            if (count > 1) {
                                break;
                            }
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(this.connectionPoint);
                            this.connectionPoint = null;
                            this.sinks = null;
                            break;
                        }
                        index++;
                    } while (index < count);
                }
            }
        } finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// Advises a new entry that carries a ConfirmHandler in its VerbInvokedHandler field.
    /// </summary>
    public void add_VerbInvoked(ConfirmHandler handler) {
        bool lockTaken = default;
        try {
            System.Threading.Monitor.Enter(this, ref lockTaken);
            if (this.connectionPoint == null) {
                Init();
            }
            SinkEntry entry = new SinkEntry();
            int cookie = 0;
            this.connectionPoint.Advise(entry, out cookie);
            entry.Flags = cookie;
            entry.VerbInvokedHandler = handler;
            this.sinks.Add(entry);
        } finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// Removes one VerbInvoked subscription; the connection point is released only when the list
    /// held a single entry.
    /// </summary>
    public void remove_VerbInvoked(ConfirmHandler handler) {
        bool lockTaken = default;
        try {
            System.Threading.Monitor.Enter(this, ref lockTaken);
            if (this.sinks != null) {
                int count = this.sinks.Count;
                int index = 0;
                if (0 < count) {
                    do {
                        SinkEntry entry = (SinkEntry)this.sinks[index];
                        if (entry.VerbInvokedHandler != null && entry.VerbInvokedHandler.Equals(handler)) {
                            this.sinks.RemoveAt(index);
                            this.connectionPoint.Unadvise(entry.Flags);
                            if (count > 1) {
                                break;
                            }
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(this.connectionPoint);
                            this.connectionPoint = null;
                            this.sinks = null;
                            break;
                        }
                        index++;
                    } while (index < count);
                }
            }
        } finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// The ConditionCheck handler goes into DefaultVerbHandler; the cookie is stored exactly as for
    /// the other events.
    /// </summary>
    public void add_DefaultVerbInvoked(ConditionCheck handler) {
        bool lockTaken = default;
        try {
            System.Threading.Monitor.Enter(this, ref lockTaken);
            if (this.connectionPoint == null) {
                Init();
            }
            SinkEntry entry = new SinkEntry();
            int cookie = 0;
            this.connectionPoint.Advise(entry, out cookie);
            entry.Flags = cookie;
            entry.DefaultVerbHandler = handler;
            this.sinks.Add(entry);
        } finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// Scans DefaultVerbHandler fields; after a match the loop stops, so a delegate added twice
    /// needs two removals.
    /// </summary>
    public void remove_DefaultVerbInvoked(ConditionCheck handler) {
        bool lockTaken = default;
        try {
            System.Threading.Monitor.Enter(this, ref lockTaken);
            if (this.sinks != null) {
                int count = this.sinks.Count;
                int index = 0;
                if (0 < count) {
                    do {
                        SinkEntry entry = (SinkEntry)this.sinks[index];
                        if (entry.DefaultVerbHandler != null && entry.DefaultVerbHandler.Equals(handler)) {
                            this.sinks.RemoveAt(index);
                            this.connectionPoint.Unadvise(entry.Flags);
                            if (count > 1) {
                                break;
                            }
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(this.connectionPoint);
                            this.connectionPoint = null;
                            this.sinks = null;
                            break;
                        }
                        index++;
                    } while (index < count);
                }
            }
        } finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// Subscribes a BeginDragHandler through its own Advise call and cookie.
    /// </summary>
    public void add_BeginDrag(BeginDragHandler handler) {
        bool lockTaken = default;
        try {
            System.Threading.Monitor.Enter(this, ref lockTaken);
            if (this.connectionPoint == null) {
                Init();
            }
            SinkEntry entry = new SinkEntry();
            int cookie = 0;
            this.connectionPoint.Advise(entry, out cookie);
            entry.Flags = cookie;
            entry.BeginDragHandler = handler;
            this.sinks.Add(entry);
        } finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// Unsubscribes the first matching BeginDragHandler entry, tearing the connection down when it
    /// was the last entry.
    /// </summary>
    public void remove_BeginDrag(BeginDragHandler handler) {
        bool lockTaken = default;
        try {
            System.Threading.Monitor.Enter(this, ref lockTaken);
            if (this.sinks != null) {
                int count = this.sinks.Count;
                int index = 0;
                if (0 < count) {
                    do {
                        SinkEntry entry = (SinkEntry)this.sinks[index];
                        if (entry.BeginDragHandler != null && entry.BeginDragHandler.Equals(handler)) {
                            this.sinks.RemoveAt(index);
                            this.connectionPoint.Unadvise(entry.Flags);
                            if (count > 1) {
                                break;
                            }
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(this.connectionPoint);
                            this.connectionPoint = null;
                            this.sinks = null;
                            break;
                        }
                        index++;
                    } while (index < count);
                }
            }
        } finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// The cast throws InvalidCastException for an object that does not implement
    /// IConnectionPointContainer; nothing is advised until an add_ method runs.
    /// </summary>
    public ComEventSink(object container) {
        this.containerReference = new System.WeakReference((System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)container, false);
    }

    /// <summary>
    /// Ends every remaining subscription and releases the connection point; a second call finds
    /// connectionPoint null and does nothing inside the lock.
    /// </summary>
    public void Dispose() {
        bool lockTaken = default;
        try {
            System.Threading.Monitor.Enter(this, ref lockTaken);
            if (this.connectionPoint != null) {
                if (this.sinks != null) {
                    // Each entry's cookie is unadvised whatever event it was added for.
                    foreach (SinkEntry entry in this.sinks) {
                        this.connectionPoint.Unadvise(entry.Flags);
                    }
                    this.sinks = null;
                }
                // Released after all entries are unadvised.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.connectionPoint);
                this.connectionPoint = null;
            }
        } finally {
            if (lockTaken) {
                System.Threading.Monitor.Exit(this);
            }
        }
        // Called even when nothing was connected, after the lock has been released.
        System.GC.SuppressFinalize(this);
    }
}
