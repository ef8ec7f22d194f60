/*
 * Base tool window pane that tracks its own visibility and decides when it may be shown
 * automatically. OnShow and OnClose pass frame notifications on to the control from
 * GetControl(false). OnShow also runs a one-time pendingControlAction on the dispatcher captured
 * at construction, and can re-show the frame within a window set by DelayReactivation. Auto-show
 * permission and last show state are kept separately for debug and design mode, chosen each time
 * from the debugger's current mode.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using GalleRio.GUI;

public abstract class ToolWindowBase<_ControlClass> : ToolWindowPane, IVsWindowFrameNotify, IVsWindowFrameNotify2
    where _ControlClass : IToolWindowBase
{
    protected readonly Func<_ControlClass> controlFactory;
    private readonly Dispatcher dispatcher;
    public Action<_ControlClass> pendingControlAction;
    private readonly System.Windows.Forms.IWin32Window win32Window;
    private IVsDebugger debugger;
    private __FRAMESHOW lastDebugShowState;
    private __FRAMESHOW lastDesignShowState;
    private DateTime reactivateUntil;
    private bool autoShowInDebugMode = true;
    private bool autoShowInDesignMode = true;

    public abstract _ControlClass GetControl(bool create);

    protected abstract System.Windows.Forms.Control CreateWinFormsControl();

    protected abstract FrameworkElement CreateWpfElement();

    protected ToolWindowBase(ToolWindowIcon icon, string caption, Func<_ControlClass> controlFactory, bool option)
        : base(null)
    {
        this.controlFactory = controlFactory;
        // Captured on the constructing thread; the pending action and Reactivate are later queued
        // to it with BeginInvoke.
        dispatcher = Dispatcher.CurrentDispatcher;
        Caption = caption;
        BitmapResourceID = 300;
        BitmapIndex = (int)icon;

        // Without a WinForms window, the WPF element from CreateWpfElement becomes the pane
        // content; a null element leaves Content unset.
        if (Window == null)
        {
            FrameworkElement element = CreateWpfElement();
            if (element != null)
                Content = element;
        }
    }

    protected override void Initialize()
    {
        base.Initialize();
        // Until this runs, debugger is null and IsDebugging reports design mode.
        debugger = (IVsDebugger)GetService(typeof(SVsShellDebugger));
    }

    public override System.Windows.Forms.IWin32Window Window
    {
        get { return win32Window; }
    }

    public override void OnToolWindowCreated()
    {
        base.OnToolWindowCreated();
    }

    /// <summary>
    /// Reads or writes the debug or design flag according to the mode at the moment of access, so a
    /// value set while debugging leaves design mode's value unchanged.
    /// </summary>
    public bool AutoShowEnabled
    {
        get
        {
            if (!IsDebugging)
                return autoShowInDesignMode;
            return autoShowInDebugMode;
        }
        private set
        {
            if (IsDebugging)
                autoShowInDebugMode = value;
            else
                autoShowInDesignMode = value;
        }
    }

    private __FRAMESHOW LastShowState
    {
        get
        {
            if (!IsDebugging)
                return lastDesignShowState;
            return lastDebugShowState;
        }
        set
        {
            if (IsDebugging)
                lastDebugShowState = value;
            else
                lastDesignShowState = value;
        }
    }

    public void DelayReactivation(int milliseconds)
    {
        reactivateUntil = DateTime.Now.AddMilliseconds(milliseconds);
    }

    public int OnDockableChange(int fDockable)
    {
        return 0;
    }

    public int OnMove()
    {
        return 0;
    }

    private bool IsDebugging
    {
        get
        {
            if (debugger == null)
                return false;

            DBGMODE[] mode = new DBGMODE[1];
            debugger.GetMode(mode);
            // Any mode other than design, such as run or break, counts as debugging.
            return mode[0] != DBGMODE.DBGMODE_Design;
        }
    }

    public bool IsVisible
    {
        get
        {
            System.Windows.Forms.Control control = Window as System.Windows.Forms.Control;
            if (control != null)
                return control.Visible;

            UIElement element = Content as UIElement;
            return element != null && element.IsVisible;
        }
    }

    public virtual int OnShow(int fShow)
    {
        switch ((__FRAMESHOW)fShow)
        {
            case __FRAMESHOW.FRAMESHOW_WinShown:
            case __FRAMESHOW.FRAMESHOW_TabActivated:
                {
                    AutoShowEnabled = false;
                    _ControlClass control = GetControl(false);
                    if (control != null)
                    {
                        control.OnToolWindowVisibilityChanged(true);
                        // Interlocked.Exchange takes and clears the action atomically, so it runs
                        // at most once even if set from another thread. It is queued so it runs
                        // after OnShow returns, and its failures are logged.
                        Action<_ControlClass> callback = Interlocked.Exchange(ref pendingControlAction, null);
                        if (callback != null)
                        {
                            dispatcher.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    callback(control);
                                }
                                catch (Exception ex)
                                {
                                    Diagnostics2.DebugLog.h(ex, "failed to initialize " + typeof(_ControlClass).Name);
                                }
                            }));
                        }
                    }
                    break;
                }
            case __FRAMESHOW.FRAMESHOW_WinHidden:
            case __FRAMESHOW.FRAMESHOW_TabDeactivated:
            case __FRAMESHOW.FRAMESHOW_WinClosed:
                {
                    _ControlClass control = GetControl(false);
                    if (control != null)
                        control.OnToolWindowVisibilityChanged(false);

                    // Auto-show is re-enabled only on a second hide in a row, since LastShowState
                    // still holds the previous notification here.
                    if (fShow == (int)__FRAMESHOW.FRAMESHOW_WinHidden && LastShowState == __FRAMESHOW.FRAMESHOW_WinHidden)
                        AutoShowEnabled = true;

                    // Example: after DelayReactivation(2000), a hide, deactivation or close 500 ms
                    // later queues Reactivate at ApplicationIdle priority to show the frame again.
                    if (DateTime.Now < reactivateUntil)
                        dispatcher.BeginInvoke(new Action(Reactivate), DispatcherPriority.ApplicationIdle);
                    break;
                }
        }

        // Recorded after the switch so the hidden-twice check above sees the previous state.
        LastShowState = (__FRAMESHOW)fShow;
        return 0;
    }

    private void Reactivate()
    {
        try
        {
            Diagnostics2.DebugLog.b("Automatically re-activating " + GetType().Name + " tool window...");
            IVsWindowFrame frame = (IVsWindowFrame)Frame;
            frame.Show();
        }
        catch
        {
        }
    }

    public void EnableAutoShow()
    {
        AutoShowEnabled = true;
    }

    public int OnSize()
    {
        return 0;
    }

    public void SetLoadInProgress(bool inProgress)
    {
        // Creates the control if needed, unlike the visibility handlers, which pass false and skip
        // a null control.
        GetControl(true).SetLoadInProgressStatus(inProgress);
    }

    public virtual int OnClose(ref uint pgrfSaveOptions)
    {
        // Closing re-enables auto-show for the current mode before the control is notified.
        AutoShowEnabled = true;
        _ControlClass control = GetControl(false);
        if (control != null)
            control.OnToolWindowClosed();
        return 0;
    }
}
