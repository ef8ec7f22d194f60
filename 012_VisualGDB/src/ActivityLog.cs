/*
 * Hosts a tool-window control that can be either a WPF element or a WinForms control.
 * GetControl(true) is the only place here that invokes the factory held by the base class, and it
 * caches the result. After creating the control, it subscribes to title changes so the caption
 * follows the control, applies font settings and fills the placeholder if there is one. When the
 * package host accepts a queued callback, CreateWpfElement returns a placeholder first and
 * _CreateControl builds the real control later. The two derived classes differ only in how the
 * control is constructed and in the background flag.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using GalleRio.GUI;
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF;
using VisualGDB.VSPackage;
using VisualGDB.Add_In.Tool_Windows.WPF;

public class ToolWindowHost3<_ControlClass> : ToolWindowBase<_ControlClass> where _ControlClass:class,IToolWindowBase
{
	/// <summary>
	/// Stays null until GetControl(true) gets a non-null control from the factory; after that every
	/// call returns the same instance.
	/// </summary>
	private _ControlClass _Control;
	/// <summary>
	/// Set only when CreateWpfElement returned a placeholder; GetControl uses it to swap in the
	/// real control.
	/// </summary>
	private ContentControl _SomeContentControl;

	public override _ControlClass GetControl(bool create)
	{
		if (_Control == null && create)
		{
			_Control = controlFactory();
			if (_Control != null)
			{
				_Control.TitleChanged += _OnTitleChanged;
				UpdateVisualSettingsIfNecessary(_Control);
				if (_SomeContentControl != null)
				{
					// Content is replaced at once only if the placeholder is already loaded;
					// otherwise the swap waits for its Loaded event.
					if (_SomeContentControl.IsLoaded)
						_SomeContentControl.Content = WrappedControl(_Control);
					else
						_SomeContentControl.Loaded += _OnContentControlLoaded;
				}
			}
		}
		return _Control;
	}

	protected override System.Windows.Forms.Control CreateWinFormsControl()
	{
		return GetControl(true) as System.Windows.Forms.Control;
	}
		
	protected override FrameworkElement CreateWpfElement()
	{
		// If the host queues _CreateControl for later, a placeholder is shown now and receives
		// CloseAllWindows as its callback.
		if (VisualGDBPackageCommon.ProvideActiveInstance(true, null)?.Host?.TryQueueOnInitialize(_CreateControl) == true)
			return _SomeContentControl = new ContentControl() {Content=new ToolWindowPlaceholder(CloseAllWindows) }; 

		return WrappedControl(GetControl(true));
	}

	private void CloseAllWindows()
	{
		var obj = VisualGDBPackageCommon.ProvideActiveInstance(true, null) ?? throw new Exception("VisualKernel package has not been initialized.");
		obj.CloseAllWindows();
	}

	FrameworkElement WrappedControl(_ControlClass c)
	{
		// WPF elements are returned unchanged and WinForms controls are wrapped in a
		// WindowsFormsHost; anything else, including null, yields null.
		if (c is FrameworkElement)
			return c as FrameworkElement;
		else if (c is System.Windows.Forms.Control)
		{
			var h = new System.Windows.Forms.Integration.WindowsFormsHost();
			h.Child = c as System.Windows.Forms.Control;
			return h;
		}
		return null;
	}



	private void _OnContentControlLoaded(object sender, System.Windows.RoutedEventArgs e)
	{
		_SomeContentControl.Content = WrappedControl(GetControl(true));
		// Unsubscribing keeps the swap to one time; GetControl(true) returns the cached control if
		// it already exists.
		_SomeContentControl.Loaded -= _OnContentControlLoaded;
	}

	private void UpdateVisualSettingsIfNecessary(object ctl)
	{
		// Only controls implementing the font-callback interface get settings; any exception is
		// swallowed so a settings failure never stops control creation.
		try
		{
			var intf = ctl as IWpfToolWindowWithFontCallbacks;
			if (intf != null)
			{
				var fc = ServiceLocator.Instance.GetLanguageServicePackage()?.GetVisualSettings()?.FontsAndColors;
				if (fc != null)
					intf.ApplyVisualSettings(fc);
			}
		}
		catch
		{
		}

	}

	protected ToolWindowHost3(Func<_ControlClass> construct, ToolWindowIcon icon, string caption, bool useVisualDesignerBackground)
		: base(icon, caption, construct, useVisualDesignerBackground)
	{
	}

	void _OnTitleChanged(object sender, GalleRio.GUI.TitleChangedEventArgs e)
	{
		// A null event argument clears the caption.
		this.Caption = e?.NewText;
	}

	void _CreateControl()
	{
		GetControl(true);
	}
}

public class ActivatedToolWindow<_ControlClass> : ToolWindowHost3<_ControlClass> where _ControlClass : CodeToolWindow, new()
{
	public ActivatedToolWindow(ToolWindowIcon icon, string caption)
		: base(() => new _ControlClass(), icon, caption, true)
	{
	}
}

public class FactoryToolWindow<_ControlClass> : ToolWindowHost3<_ControlClass> where _ControlClass : FrameworkElement, IToolWindowBase
{
	public FactoryToolWindow(Func<_ControlClass> construct, ToolWindowIcon icon, string caption)
		: base(construct, icon, caption, false)
	{
	}
}
