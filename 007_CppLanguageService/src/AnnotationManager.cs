/*
 * Tracks the annotatable nodes that annotations are shown for, counts each node's change
 * notifications and turns every change into a reset of the active source file session's
 * suggestions. Attach subscribes per-node handlers and Detach removes them. The states dictionary
 * is used across threads under a lock on itself, and Snapshot hands out a copy of its values.
 * Version rises on each refresh request.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class AnnotationManager : AnnotationProviderBase
{
    private readonly CppLanguageEngine engine;
    /// <summary>
    /// Static, so one session serves all manager instances. It is set through SetRefresher.
    /// </summary>
    private static SourceFileSession activeSession;
    /// <summary>
    /// global:: selects the top-level AnnotationState type, not the nested class of the same name
    /// below.
    /// </summary>
    private global::AnnotationState currentState;
    private Dictionary<IAnnotatable, AnnotationState> states = new Dictionary<IAnnotatable, AnnotationState>();

    public AnnotationManager(CppLanguageEngine engine)
    {
        this.engine = engine;
    }

    public bool ShowFunctionSizes
    {
        get { return engine.Settings.Annotations.AnnotateFunctionSizes; }
    }

    public event Action<global::AnnotationState> AnnotationsUpdated;

    public int Version { get; private set; }

    public void Attach(IAnnotatable node)
    {
        AnnotationState state = new AnnotationState { Node = node };
        // The handler closes over this state object, so Detach has to unsubscribe the same
        // delegate that is stored here.
        state.ChangeHandler = () =>
        {
            state.AnnotationChanges++;
            RequestRefresh();
        };

        lock (states)
        {
            states[node] = state;
        }

        node.AnnotationsChanged += state.ChangeHandler;

        IOverlineAnnotatable overline = node as IOverlineAnnotatable;
        if (overline != null)
        {
            state.OverlineHandler = () =>
            {
                state.OverlineChanges++;
                RequestRefresh();
            };
            overline.OverLineAnnotationsChanged += state.OverlineHandler;
        }

        RequestRefresh();
    }

    private void RequestRefresh()
    {
        Version++;
        // On the UI thread the session is reset at once. Otherwise the reset is posted, and the
        // static field is read again when it runs, so a session cleared in between is skipped.
        if (BackgroundDispatcher.UiDispatcher.IsCurrentThread())
        {
            if (activeSession != null)
                activeSession.ResetSuggestions();
            return;
        }

        BackgroundDispatcher.Post(() =>
        {
            SourceFileSession session = activeSession;
            if (session != null)
                session.ResetSuggestions();
        });
    }

    public void Detach(IAnnotatable node)
    {
        AnnotationState state;
        lock (states)
        {
            if (states.TryGetValue(node, out state))
            {
                states.Remove(node);
                // Marked so that holders of an earlier Snapshot can tell the node is gone.
                state.Detached = true;
            }
        }

        if (state != null)
        {
            node.AnnotationsChanged -= state.ChangeHandler;
            IOverlineAnnotatable overline = node as IOverlineAnnotatable;
            if (overline != null && state.OverlineHandler != null)
                overline.OverLineAnnotationsChanged -= state.OverlineHandler;
        }

        RequestRefresh();
    }

    public static void SetRefresher(SourceFileSession session)
    {
        activeSession = session;
    }

    public AnnotationState[] Snapshot
    {
        get
        {
            lock (states)
            {
                return states.Values.ToArray();
            }
        }
    }

    public global::AnnotationState CurrentState
    {
        get { return currentState; }
        set
        {
            currentState = value;
            // Copied to a local so the null check and the call see the same delegate.
            Action<global::AnnotationState> handler = AnnotationsUpdated;
            if (handler != null)
                handler(value);
        }
    }

    public class AnnotationState
    {
        public IAnnotatable Node;
        public bool Detached;
        public int AnnotationChanges;
        public int OverlineChanges;
        public bool IsVisible;

        internal Action ChangeHandler;
        internal Action OverlineHandler;
    }
}
