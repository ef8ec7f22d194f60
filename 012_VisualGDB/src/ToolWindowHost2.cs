/*
 * Hosts one Visual Studio tool window of type _WindowClass holding a _ControlClass control, and
 * connects it to activation requests, an optional menu command, and debug-session notifications.
 * The window is fetched lazily from the package through GetWindowSafely and cached in _window.
 * ActivateWindow picks from the ToolWindowActivationMode whether to show, focus, or store an
 * initializer for later, then sends the initializer through the ActivationMapper. _windowState
 * records Shown or Disabled, and command visibility is only ever changed by posting
 * SetCommandVisibility through the mapper.
 */
using System;
using System.Threading;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;
using VisualGDB.VSPackage;
using VisualGDB.Add_In;
using MeldeTia.Tools;
using GalleRio.GUI;
using System.ComponentModel.Design;


internal class ToolWindowHost2<_ControlClass, _WindowClass, _ActivationReasonEnum> : ProjectSessionListener where _ControlClass : class, IToolWindowBase where _WindowClass : ToolWindowBase<_ControlClass>
{
	private readonly VisualGDBPackageCommon _package;
	private ToolWindowCommand _command;
	private ActivationMapper _activationMapper;
	private _WindowClass _window;
	private WindowState _windowState;
	/// <summary>
	/// Keeps the control's ActivateRequested event from being subscribed more than once, however
	/// often ActivateWindow runs.
	/// </summary>
	private bool subscribedToActivation;

	public event NavigationHandler NavigationRequested;

	public ToolWindowHost2(ActivationMapper activationMapper, VisualGDBPackageCommon package, CommandGroupId commandId, bool visible = false)
		: this(activationMapper, package)
	{
		_command = new ToolWindowCommand(ReinitializeToolWindowCommand, package, commandId, visible);
		// The command starts hidden; ActivateWindow and EnableAsync post true to show it.
		_command.IsVisibleRequested = false;
		package.CommandManager.RegisterGuidCommand(_command);
	}

	public ToolWindowHost2(ActivationMapper activationMapper, VisualGDBPackageCommon package)
	{
		_package = package;
		_activationMapper = activationMapper;
		// Lets ToActivationMode map values of _ActivationReasonEnum.
		_activationMapper.RegisterEnum(typeof(_ActivationReasonEnum));
	}

	public void SelectTab(int offset)
	{
		// Needs _window from an earlier activation.
		_window.DelayReactivation(offset);
	}

	public _ControlClass ShowFor(_ActivationReasonEnum backendRequest, Action<_ControlClass> onInitialized = null)
	{
		return ActivateWindow(onInitialized, _activationMapper.ToActivationMode(backendRequest), false);
	}

	public _ControlClass ActivateWindow(Action<_ControlClass> reinitializeAction = null,ToolWindowActivationMode requestedMode = ToolWindowActivationMode.Default, bool invokePendingAction = false)
	{
		// Created on first use; if creation fails, null is returned and the next call tries again.
		if (_window == null)
			_window = GetWindowSafely(true);
		if (_window == null)
			return default(_ControlClass);

		// Takes any initializer stored by an earlier ActivateWithCustomInitializer call and clears
		// the field atomically, so it runs at most once.
		var callback = invokePendingAction ? Interlocked.Exchange(ref _window.pendingControlAction, null) : null;

		var frame = (IVsWindowFrame)_window.Frame;
		if (requestedMode == ToolWindowActivationMode.ForceShow)
		{
			if (!_window.IsVisible)
				frame.ShowNoActivate();
		}
		else if (requestedMode == ToolWindowActivationMode.ForceActivation)
			frame.Show();
		else
		{
			// Without ForceShow or ForceActivation, nothing happens unless auto-show is on; then
			// ActivateWithCustomInitializer stores the initializer instead of showing, and other
			// modes show without focus.
			if(_window.AutoShowEnabled)
			{
				if (requestedMode == ToolWindowActivationMode.ActivateWithCustomInitializer)
					_window.pendingControlAction = reinitializeAction;
				else
					frame.ShowNoActivate();
			}
		}

		var control = _window.GetControl(true);
		if(control == null)
			return null;

        if (!subscribedToActivation)
        {
            var activatable = control as IToolWindowWithActivationCallback<_ActivationReasonEnum>;
            if (activatable != null)
            {
                subscribedToActivation = true;
                activatable.ActivateRequested += (_ActivationReasonEnum reason) => ShowFor(reason);
            }
        }

		// Set before the IsEnabled check so DisableWindow's state test passes even if the window
		// was Disabled before.
		_windowState = WindowState.Shown;
		if (!control.IsEnabled)
		{
			DisableWindow();
			return null;
		}

		// Skipped when the initializer was just stored as pending; otherwise it runs synchronously
		// through the mapper, after any pending callback taken above.
		if (_window.pendingControlAction == null || _window.pendingControlAction != reinitializeAction)
		{
			control.OnToolWindowActivating();
			if (reinitializeAction != null)
			{
				try
				{
					_activationMapper.Send(delegate(object ignored)
					{
						if (invokePendingAction && callback != null)
							callback(control);

						reinitializeAction(control);
					}, null);
				}
				catch (Exception ex)
				{
					Diagnostics2.DebugLog.LogException(ex, "failed to run control initializer");
					// On failure the command visibility is left unchanged.
					return null;
				}
			}
		}

        _activationMapper.Post(SetCommandVisibility, true);

		return control;
	}

	public _ControlClass ShowWindow(Action<_ControlClass> reinitializeAction, bool isDefaultlyOff)
	{
		return ActivateWindow(reinitializeAction, isDefaultlyOff ? ToolWindowActivationMode.ForceActivation : ToolWindowActivationMode.Default, false);
	}

	public void ExecuteIfCreated(Action<_ControlClass> action)
	{
		var window = _window;
		if (window == null)
			return;
		var control = window.GetControl(true);
		if (control == null)
			return;
		try
		{
			// Exceptions from action are swallowed; ExecuteWhenReady does not catch them.
			action(control);
		}
		catch { }
	}

    public void ExecuteWhenReady(Action<_ControlClass> action)
    {
        var window = _window;
        if (window == null)
            return;
        // Never creates the control and runs action later on the GUI thread.
        var control = window.GetControl(false);
        if (control == null)
            return;
        ServiceLocator.InvokeOnGuiThread<int>(new ServiceLocator.DeferredAction<int>(delegate
        {
            action(control);
            return 0;
        }), false);
    }

	private void SetCommandVisibility(object visible)
	{
		if (_command != null)
			_command.IsVisibleRequested = (bool)visible;
	}

	public void DisableWindow()
	{
		if (_window == null)
			_window = GetWindowSafely(true);
		// Acts only on the change into Disabled, so repeated calls do nothing until something sets
		// Shown again.
		if (_windowState != WindowState.Disabled)
		{
			_windowState = WindowState.Disabled;
			_activationMapper.Post(SetCommandVisibility, false);
			var control = _window.GetControl(false);
			if (control != null)
				control.OnWindowDisablingFromArbitraryThread();
			var frame = _window.Frame as IVsWindowFrame;
			if (frame == null)
				return;
			frame.Hide();
			_window.EnableAutoShow();
		}
	}

	private void ReinitializeToolWindowCommand()
	{
		if (_window == null)
			_window = GetWindowSafely(true);
		var window = _window;
		if (window == null)
			return;

		var control = window.GetControl(true);
		// The menu path throws for a disabled control rather than hiding the window as
		// ActivateWindow does.
		if (!control.IsEnabled)
		{
			throw new Exception("Your edition of VisualKernel does not support this feature");
		}
        var frame = window.Frame as IVsWindowFrame;
		if(frame == null)
			return;
		frame.Show();
		control.OnShownViaMenuCommand();
		_windowState = WindowState.Shown;
	}

	public bool IsShown { get { return _windowState == WindowState.Shown; } }

	public bool IsWindowHidden
	{
		get
		{
			var window = _window;
			if (window == null)
				return false;
			// A window never created counts as not hidden.
			return !window.AutoShowEnabled;
		}
	}

	public override bool RaiseNavigation(DebuggerSession scope, DebugTarget target, DebugSession options)
	{
		var window = _window;
		if (window == null)
			window = GetWindowSafely(false);
		if (window != null)
		{
            window.SetLoadInProgress(false);
		}

        var callback = NavigationRequested;
        // With several handlers subscribed, only the last handler's return value counts.
        if (callback != null && callback(scope, target, options))
            return true;

		return false;
	}

	private _WindowClass GetWindowSafely(bool create = true)
	{
		try
		{
			// Package exceptions are reported and turned into null, so callers treat null as "no
			// window".
			return _package.GetToolWindow<_WindowClass>(create);
		}
		catch(Exception ex)
		{
			ErrorReporter2.ReportException(ex);
			return null;
		}
	}

	public void PreloadWindow()
	{
		var window = GetWindowSafely(false);
		if (window != null)
			window.SetLoadInProgress(true);
	}

	public override void DisableAsync()
	{
		// Changes only command visibility, never the window or _windowState.
		_activationMapper.Post(SetCommandVisibility, false);
	}

    public override void EnableAsync()
    {
        _activationMapper.Post(SetCommandVisibility, true);
    }

	/// <summary>
	/// Tells the control it is being disabled, then hides the command; the frame stays as it is.
	/// </summary>
	public override void ForceDisable()
	{
		var window = _window;
		if (window != null)
		{
			var control = window.GetControl(false);
			if (control != null)
				control.OnWindowDisablingFromArbitraryThread();
		}
		DisableAsync();
	}

	public _ControlClass GetControl()
	{
		var window = _window;
		if (window == null)
			return default(_ControlClass);
		// Never creates the window or control.
		return window.GetControl(false);
	}

	private enum WindowState
	{
		Unset = 0,
		Shown,
		Disabled
	}

	public delegate bool NavigationHandler(DebuggerSession scope, DebugTarget target, DebugSession options);

	private class ToolWindowCommand : ExecutableMenuCommand
	{
		ThreadStart _action;
		public ToolWindowCommand(ThreadStart action, VisualGDBPackageCommon package, CommandGroupId id, bool visible)
			: base(package, new CommandID(typeof(CommandGroupId).GUID, (int)id), visible ? "{F1536EF8-92EC-443C-9ED7-FDADF150DA82}" : "{ADFC4E61-0397-11D1-9F4E-00A0C911004F}")
		{
			_action = action;
		}
		public override void Execute()
		{
			// Runs the host's ReinitializeToolWindowCommand when the menu command is executed.
			if (_action != null)
				_action();
		}
	}
}
