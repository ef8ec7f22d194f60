/*
 * Wraps a DebugMethodSettingsControl so it can be used to pick a JTAG debug method for kernel
 * debugging. The nested ControllerImpl serves as the data context. When the data context changes,
 * the old controller detaches the inner control and the new one attaches it. The controller keeps
 * the last assigned EDPBased settings and re-initializes the control whenever the control, the
 * debug context or the settings change. Before a connection test, it can open the target host and
 * let a build task, resolved from the release ID, prepare it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.LinuxKernel;
using VisualGDB.Common_GUI.WPF;
using BSPEngine;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.LinuxKernel
{
	public partial class JTAGConnectionSettingsControl : UserControl
	{
		private bool _ApplyVsTheme;

		public JTAGConnectionSettingsControl()
		{
			InitializeComponent();
		}

		public bool ApplyVsTheme
		{
			get => _ApplyVsTheme;
			set
			{
				_ApplyVsTheme = value;
				// Forwards the theme flag to the inner control at once; the field only backs the
				// getter.
				ctl.UseVsThemeColors = value;
			}
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// The old controller detaches before the new one attaches, so a controller no longer
			// bound here stops listening to ctl's SettingsChanged and stops re-initializing it.
			if (e.Property == DataContextProperty)
			{
				(e.OldValue as ControllerImpl)?.AttachSettingsControl(null);
				(e.NewValue as ControllerImpl)?.AttachSettingsControl(ctl);
			}
		}

		private void ctl_ConnectionTestStarting(object sender, EventArgs e)
		{
			(DataContext as ControllerImpl)?.PrepareTarget();
		}

		public class ControllerImpl : IKernelConnectionSettingsControl, INotifyPropertyChanged
		{

			private KernelDebugContext _Context;
			private IKernelBuildTask _DebugHelper;
			string _BoardName;

			public ControllerImpl(string boardName = null)
			{
				_BoardName = boardName;
			}


			/// <summary>
			/// Passing null detaches: the handler is removed from the previous control, and
			/// UpdateControl then does nothing because _Control is null.
			/// </summary>
			internal void AttachSettingsControl(DebugMethodSettingsControl ctl)
			{
				if (_Control != null)
					_Control.SettingsChanged -= _Control_SettingsChanged;
				_Control = ctl;
				if(_Control != null)
					_Control.SettingsChanged += _Control_SettingsChanged;
				UpdateControl();
			}

			KernelConnectionSettings.EDPBased _BaseSettings;

			void _Control_SettingsChanged(object sender, EventArgs e)
			{
				SettingsChanged?.Invoke(this, e);
			}

			public string Title => "Debug an embedded board via JTAG";

			public string ShortLabel => "JTAG";

			public event PropertyChangedEventHandler PropertyChanged;
			public event EventHandler SettingsChanged;

			public KernelConnectionModeIcon Icon => KernelConnectionModeIcon.JTAG;

			void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
				SettingsChanged?.Invoke(this, EventArgs.Empty);
			}

			public void SetDebugContext(KernelDebugContext ctx)
			{
				_Context = ctx;
				_DebugHelper = RaspbianPackageResolver.ResolveRaspbianSource(ctx.EmbeddedReleaseID);
				UpdateControl();
			}

			/// <summary>
			/// While a control is attached, settings are read from it, so its current edits are
			/// returned even though _BaseSettings is not updated; with no control, the last
			/// assigned value is returned. A missing configured method yields an empty
			/// DebugMethodReference.
			/// </summary>
			public KernelConnectionSettings Settings
			{
				get {
					if (_Control == null)
						return _BaseSettings;
					else
						return new KernelConnectionSettings.EDPBased
						{
							DebugMethod = _Control.TryGetConfiguredMethod()?.Context ?? new DebugMethodReference(),
						};
				}
				set
				{
					// Any settings type other than EDPBased becomes null here, so the control is
					// then initialized with an empty DebugMethodReference.
					_BaseSettings = value as KernelConnectionSettings.EDPBased;
					UpdateControl();
				}
			}

			DebugMethodSettingsControl _Control;

			void UpdateControl()
			{
				// Once a control is attached, SetDebugContext must already have run, because
				// _Context is dereferenced here to tell whether GDB runs on a remote host.
				_Control?.Initialize(null, _BaseSettings?.DebugMethod ?? new DebugMethodReference(), new KernelModeEmbeddedDebugContext(RemoteHostSettings.IsValid(_Context.GDBHost), _BoardName), null);
			}

			public bool IsSupported(KernelConnectionSettings settings)
			{
				return settings is KernelConnectionSettings.EDPBased;
			}

			public string CheckInputsAndReturnErrorIfAny()
			{
				return _Control?.ValidateSettings();
			}

			internal void PrepareTarget()
			{
				// Runs only when a helper was resolved for the release, a target host is set and
				// the app setting to auto-enable JTAG pins is on; the target connection is
				// disposed right after Prepare.
				if (_DebugHelper != null && _Context.TargetHost != null && HostHelpers.AppServices.AppSettings.Kernel.AutoEnableJTAGPins)
				{
					using (var ctx = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(_Context.TargetHost, AccessFlags8.None, null))
						_DebugHelper.Prepare(ctx);
				}
			}
		}
	}
}
