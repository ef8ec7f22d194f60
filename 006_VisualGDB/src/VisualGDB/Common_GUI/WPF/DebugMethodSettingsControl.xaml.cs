/*
 * Lets the user pick a debug method either from a list of methods or from a list of detected USB
 * debug devices, then hosts the chosen method's settings editor (its configurator). The outer
 * control's Initialize creates a nested Controller and makes it the DataContext. The control turns
 * the Controller's property changes into the SettingsChanged and DebugMethodChanged events and the
 * SupportsLiveVariables flag, and disposes the Controller on Unloaded. The Controller builds a
 * DebugMethodDatabase of installed, downloadable and fallback methods, and while in device view it
 * rescans devices on a background thread every 300 ms and rebuilds Items. Each selection change
 * binds the item to a BoundDebugMethod, obtains a configurator and loads the previous or initial
 * configuration into it. ConfiguredMethod turns the current selection and configurator state into
 * a DebugMethodReference.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VelmeNex.WPF.Basics;
using VisualGDB.Common_GUI.WPF.DebugMethods;
using BSPEngine;
using System.Reflection;
using GalleRio;
using MeldeTia.Tools;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Windows.Threading;
using System.Linq;
using ZalmeZa.Commands;
using MeldeTia.Controls;
using MeldeTia;
using VisualGDBProjectHelpers;
using System.Text.RegularExpressions;

namespace VisualGDB.Common_GUI.WPF
{
	public partial class DebugMethodSettingsControl : UserControl, INotifyPropertyChanged, IConfiguratorResources
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public static readonly DependencyProperty TitleColumnGroupProperty = DependencyProperty.Register("TitleColumnGroup", typeof(string), typeof(DebugMethodSettingsControl), new PropertyMetadata(null));
		public string TitleColumnGroup
		{
			get { return (string)GetValue(TitleColumnGroupProperty); }
			set { SetValue(TitleColumnGroupProperty, value); }
		}

		/// <summary>
		/// Backed by SupportsLiveVariablesProperty, declared further down. The control never reads
		/// it; it is pushed from the selected configurator on Loaded and whenever the Controller
		/// reports a new SelectedConfigurator.
		/// </summary>
		public bool SupportsLiveVariables
		{
			get { return (bool)GetValue(SupportsLiveVariablesProperty); }
			set { SetValue(SupportsLiveVariablesProperty, value); }
		}


		public static readonly DependencyProperty ComboBoxMarginProperty = DependencyProperty.Register("ComboBoxMargin", typeof(Thickness), typeof(DebugMethodSettingsControl), new PropertyMetadata(new Thickness()));

		public Thickness ComboBoxMargin
		{
			get { return (Thickness)GetValue(ComboBoxMarginProperty); }
			set { SetValue(ComboBoxMarginProperty, value); }
		}

		/// <summary>
		/// Defaults to false and binds two-way by default, so a plain binding in the hosting XAML
		/// receives the value this control writes.
		/// </summary>
		public static readonly DependencyProperty SupportsLiveVariablesProperty = DependencyProperty.Register(nameof(SupportsLiveVariables), typeof(bool), typeof(DebugMethodSettingsControl), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		/// <summary>
		/// Unloaded disposes the Controller, which stops its refresh timer and closes any remote
		/// target. Loaded re-syncs the live-variables flag, because Initialize may already have run
		/// before the control was loaded.
		/// </summary>
		public DebugMethodSettingsControl()
		{
			InitializeComponent();
			Unloaded += (s, e) => { _Controller?.Dispose(); };
			Loaded += DebugMethodSettingsControl_Loaded;
		}

		void DebugMethodSettingsControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Falls back to false when Initialize has not been called yet or no configurator is
			// selected.
			BindingTarget.SetValueOrBind(this, SupportsLiveVariablesProperty, _Controller?.SelectedConfigurator?.SupportsLiveVariables ?? false, SetValueOptions.Current);
		}

		/// <summary>
		/// While a replacement Controller loads, this holds the MinHeight to restore. The control
		/// is pinned to its current height in the meantime so it does not shrink while the new
		/// configurator is being created.
		/// </summary>
		Controller _Controller;
		double? _SavedMinHeight;
		/// <summary>
		/// May be called again on a live control. The old Controller is disposed first, and the
		/// height pinning applies only on such re-initialization, never on the first call.
		/// </summary>
		internal void Initialize(LoadedBSP.ConfiguredMCU mcu, DebugMethodReference existingMethod, IAdvancedProjectDebugContext ctx = null, ProjectContext4 optionalProjectContext = null)
		{
			_Controller?.Dispose();
			if (_Controller != null)
			{
				_SavedMinHeight = MinHeight;
				MinHeight = ActualHeight;
			}
			else
				_SavedMinHeight = null;

			DataContext = _Controller = new Controller(mcu, existingMethod, this, ctx, optionalProjectContext);
			if (_SavedMinHeight != null)
				_Controller.SelectedConfiguratorLoaded += _Controller_SelectedConfiguratorLoaded; ;
			// SupportsLiveVariables follows every SelectedConfigurator change, even suppressed
			// ones. The outer events are skipped when the args carry the suppress flag, which the
			// SelectedItem setter sets when the same probe (same method and serial number) is
			// reselected. A new SelectedItem raises both events; a ConfiguredMethod change raises
			// only SettingsChanged.
			_Controller.PropertyChanged += (s, e) =>
			{
				if (e.PropertyName == nameof(_Controller.SelectedConfigurator))
					BindingTarget.SetValueOrBind(this, SupportsLiveVariablesProperty, _Controller.SelectedConfigurator?.SupportsLiveVariables ?? false, SetValueOptions.Current);

				if ((e as Controller.PropertyChangedEventArgsEx)?.SuppressPropertyChangeHandlers ?? false)
					return;

				if (e.PropertyName == nameof(_Controller.ConfiguredMethod) || e.PropertyName == nameof(_Controller.SelectedItem))
					SettingsChanged?.Invoke(this, EventArgs.Empty);

				if (e.PropertyName == nameof(_Controller.SelectedItem))
					DebugMethodChanged?.Invoke(this, EventArgs.Empty);
			};
		}

		/// <summary>
		/// One-shot handler. If the new configurator never loads (for example, the selection
		/// resolves to no configurator), MinHeight stays pinned until then.
		/// </summary>
		void _Controller_SelectedConfiguratorLoaded()
		{
			if (_SavedMinHeight != null)
			{
				MinHeight = _SavedMinHeight.Value;
				_SavedMinHeight = null;
			}
			_Controller.SelectedConfiguratorLoaded -= _Controller_SelectedConfiguratorLoaded;
		}

		/// <summary>
		/// Returns null before Initialize or when nothing usable is selected; the property below
		/// turns that null into an exception.
		/// </summary>
		public ConfiguredDebugMethod TryGetConfiguredMethod() => _Controller?.ConfiguredMethod;
		public ConfiguredDebugMethod ConfiguredMethod => TryGetConfiguredMethod() ?? throw new Exception("No debug method selected");

		/// <summary>
		/// Requires Initialize to have been called. It returns null when no configurator is
		/// selected, otherwise whatever the configurator reports.
		/// </summary>
		public string ValidateSettings() => _Controller.SelectedConfigurator?.ValidateSettings();

		public void SaveDefaults()
		{
			_Controller?.SaveDefaults();
		}

		public event EventHandler SettingsChanged;
		public event EventHandler DebugMethodChanged;

		/// <summary>
		/// Marks an auto-selection as requested. It happens immediately if the device list is
		/// already loaded and device view is shown; otherwise it happens after the next scan that
		/// changes the list.
		/// </summary>
		public void AutoSelectDevice() => _Controller.AutoSelectDevice(true);

		public partial class Controller : IDisposable, INotifyPropertyChanged
		{
			BSPEngine.LoadedBSP.ConfiguredMCU _MCU;
			/// <summary>
			/// Configuration read from the existing method reference. It is used only when no
			/// earlier configurator's configuration is available to carry over.
			/// </summary>
			object _InitialConfigurationObject;
			DebugMethodDatabase _KnownMethods;
			DebugMethodHost _Host;
			IKernelModeDebugContextImpl _KernelContext;
			/// <summary>
			/// Placeholder shown at the top of the method list when the referenced method ID is not
			/// among the known methods.
			/// </summary>
			public UnavailableMethodItem _UnavailableMethod;
			/// <summary>
			/// Device rebuilt from a saved reference (serial number only, no instance ID). It stays
			/// listed as a disconnected entry until a scan finds a device that exposes its
			/// interface.
			/// </summary>
			DeviceItem _UnavailableDevice;
			FrameworkElement _Control;
			DispatcherTimer _RefreshTimer;
			Thread _DeviceRefreshThread;
			/// <summary>
			/// Result of the latest background scan. It is written from the scan thread and
			/// compared with the next scan to decide whether Items must be rebuilt.
			/// </summary>
			KnownInterfaceInstance[] _LastKnownDevices;
			/// <summary>
			/// Set only after a scan has changed the list. Because the first scan is compared
			/// against null, that first scan always sets it.
			/// </summary>
			bool _USBDeviceListLoaded;
			private bool _AutoSelectPending;
			bool _ShowDeviceDropDown;
			/// <summary>
			/// Set whenever a selection is made during or after a list rebuild, so the deferred
			/// reselection queued by UpdateItemList knows to stand down.
			/// </summary>
			bool _DeviceAutoselectedSinceListUpdate;
			int _DelayedWorkaroundComboBoxUpdateNotificationInProgress;

			/// <summary>
			/// _MCU falls back to an MCU synthesized by a kernel-mode context, but _Host and the
			/// database receive the mcu argument as passed. The refresh timer starts enabled with a
			/// 300 ms period.
			/// </summary>
			internal Controller(BSPEngine.LoadedBSP.ConfiguredMCU mcu, DebugMethodReference existingMethod, DebugMethodSettingsControl control, IAdvancedProjectDebugContext ctx, ProjectContext4 optionalProjectContext)
			{
				_MCU = mcu ?? (ctx as IKernelModeDebugContextImpl)?.SynthesizeMCU();
				_Host = new DebugMethodHost(mcu, control, ctx, optionalProjectContext);
				_KernelContext = ctx as IKernelModeDebugContextImpl;
				_KnownMethods = new DebugMethodDatabase(mcu, _KernelContext);
				_RefreshTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(300), IsEnabled = true };
				_RefreshTimer.Tick += _RefreshTimer_Tick;
				_Control = control;

				// With no device types registered the device view would always be empty, so the
				// method/device mode switch is hidden. This visibility is computed only here.
				if (_KnownMethods.KnownDevices.IsEmpty)
					ModeSelectorVisibility = Visibility.Collapsed;
				else
					ModeSelectorVisibility = Visibility.Visible;


				// There are three starting cases. An existing reference restores its method,
				// device and remote host; a new setup with an MCU restores per-BSP defaults from
				// the registry; otherwise nothing is selected.
				if (existingMethod.ID != null)
				{
					if (existingMethod.RemoteHost != null)
					{
						RemoteHost = XmlTools.LoadObject<RemoteHostSettings>(existingMethod.RemoteHost);
						RemoteParameters = existingMethod.RemoteParameters;
					}

					// MatchesReference compares both the ID and whether the reference has a remote
					// host, so the local and the "run remotely" entries of the same method are
					// told apart.
					var item = _KnownMethods.MethodItems.OfType<LoadedMethodItem>().FirstOrDefault(m => m.MatchesReference(existingMethod));
					if (item != null)
					{
						// A configuration that fails to load is ignored; the configurator then
						// starts from its own defaults.
						try
						{
							_InitialConfigurationObject = item.Method.LoadConfigurationObject(existingMethod.Configuration);
						}
						catch
						{
						}
						// A reference that names both an interface and a serial number starts in
						// device view. The fields are assigned directly, bypassing the
						// SelectedItem setter, so no configurator is created here; one appears
						// once a scan matches the device or the user picks an item.
						if (existingMethod.InterfaceID != null && existingMethod.InterfaceSerialNumber != null)
						{
							_ShowMethodView = false;
							_UnavailableDevice = new DeviceItem(
								new KnownInterfaceInstance
								{
									Interface = item.Method.Method.SupportedInterfaces?.FirstOrDefault(i => i.ID == existingMethod.InterfaceID),
									Device = new USBDeviceReference { SerialNumber = existingMethod.InterfaceSerialNumber }
								},
								item, _DebugInterfaceTagManager
							);
							_SelectedItem = _LastNonNullSelectedItem = _UnavailableDevice;
						}
						else
						{
							_ShowMethodView = true;
							// Going through the setter creates the configurator immediately.
							// _ShowMethodView is set first so that the properties it affects are
							// already consistent.
							SelectedItem = item;
						}
					}
					else
					{
						_ShowMethodView = true;
						// SelectedItem stays null, so no configurator exists until the user picks
						// a method.
						_UnavailableMethod = new UnavailableMethodItem(existingMethod.ID);
					}
				}
				else if (mcu != null)
				{
					// _Settings exists only in this branch, so SaveDefaults does nothing for
					// existing references or MCU-less contexts. The registry default value holds
					// the mode, and a value named after the BSP package ID holds the method ID.
					_Settings = new RegistryStore(@"Wizards\Embedded\DefaultDebugMethods");
					var mode = _Settings.GetDefaultValue() as string;
					var id = _Settings.GetValue(mcu.BSP.BSP.PackageID) as string;

					// Device mode is restored only if there are device types to show.
					if (mode == ModeNames.Devices && !_KnownMethods.KnownDevices.IsEmpty)
						_ShowMethodView = false;
					else
					{
						_ShowMethodView = true;
						// If the stored ID is missing or unknown, FirstOrDefault yields null and
						// the setter returns without creating a configurator.
						SelectedItem = _KnownMethods.MethodItems.OfType<LoadedMethodItem>().FirstOrDefault(m => m.ID == id);
					}
				}

				UpdateItemList();
				// Starts the first device scan immediately instead of waiting a full timer period.
				_RefreshTimer_Tick(null, null);
			}


			/// <summary>
			/// Runs only in device view, and at most one scan thread at a time. The dispatcher is
			/// captured on the UI thread so the rebuild runs there. Scan failures are swallowed,
			/// and the list is rebuilt only when the scan result differs from the previous one.
			/// </summary>
			void _RefreshTimer_Tick(object sender, EventArgs e)
			{
				if (!_ShowMethodView)
				{
					if (_DeviceRefreshThread?.IsAlive ?? false)
						return;
					var dispatcher = Dispatcher.CurrentDispatcher;
					_DeviceRefreshThread = new Thread(() =>
					{
						try
						{
							var devices = _KnownMethods.KnownDevices.FindInterfaces(true, false).ToArray();
							var oldDevices = _LastKnownDevices;
							_LastKnownDevices = devices;
							if (!AreDeviceListsEqual(oldDevices, devices))
							{
								dispatcher.BeginInvoke(new ThreadStart(() =>
								{
									UpdateItemList();
									_USBDeviceListLoaded = true;
									AutoSelectDevice(false);
								}));
							}
						}
						catch
						{
						}
					}
					);
					_DeviceRefreshThread.Start();
				}
			}

			/// <summary>
			/// Takes effect only after the device list has loaded, a request is pending and device
			/// view is shown. With exactly one entry in Items (which also counts disconnected
			/// placeholders) that entry is selected; with zero, two or more, the drop-down is
			/// opened instead.
			/// </summary>
			public void AutoSelectDevice(bool selectIfNotRequested)
			{
				if (selectIfNotRequested)
					_AutoSelectPending = true;
				if (_USBDeviceListLoaded && _AutoSelectPending && ShowDeviceView)
				{
					_AutoSelectPending = false;
					if (Items.Count == 1)
					{
						_DeviceAutoselectedSinceListUpdate = true;
						SelectedItem = Items[0];
					}
					else
						ShowDeviceDropDown = true;
				}
			}

			/// <summary>
			/// Opening the drop-down discards any unfinished tag edits on the listed devices,
			/// reloading their stored tags.
			/// </summary>
			public bool ShowDeviceDropDown
			{
				get => _ShowDeviceDropDown;
				set
				{
					_ShowDeviceDropDown = value;
					OnPropertyChanged(nameof(ShowDeviceDropDown));
					if (value)
					{
						foreach(var d in Items.OfType<DeviceItem>())
							d.RollbackTagEdit();
					}
				}
			}

			/// <summary>
			/// Two nulls are equal, and one null against an array is not. Arrays are compared
			/// element by element in order, so the same devices in a different order count as a
			/// change.
			/// </summary>
			public static bool AreDeviceListsEqual(KnownInterfaceInstance[] oldDevices, KnownInterfaceInstance[] devices)
			{
				if (oldDevices == null || devices == null)
					return oldDevices == devices;
				if (oldDevices.Length != devices.Length)
					return false;

				for (int i = 0; i < oldDevices.Length; i++)
					if (!oldDevices[i].Equals(devices[i]))
						return false;

				return true;
			}


			/// <summary>
			/// Clears and refills Items for the current mode, then works out which item should be
			/// selected. In method view, an AvailableMethodItem selection is moved to the loaded
			/// item with the same method ID. For example, after a download installs method X, the
			/// new loaded X becomes the selection.
			/// </summary>
			void UpdateItemList(bool forceSyncUpdate = false)
			{
				var newSelection = _SelectedItem;
				Items.Clear();

				if (_ShowMethodView)
				{
					if (_UnavailableMethod != null)
						Items.Add(_UnavailableMethod);
					foreach (var m in _KnownMethods.MethodItems)
					{
						Items.Add(m);
						var method = m as LoadedMethodItem;
						if (method != null)
						{
							if ((newSelection as AvailableMethodItem)?.Method?.ID == method.ID)
								newSelection = m;
						}
					}
				}
				else
				{
					var currentSelectedDevice = _SelectedItem as DeviceItem;
					var unmatchedPrevItem = _UnavailableDevice;
					DeviceItem deviceToReselect = null;
					DeviceItem deviceNearestForMethodToReselect = null;

					// After packages change the scan runs synchronously here, because the database
					// was replaced and the background result may be stale.
					if (forceSyncUpdate)
						_LastKnownDevices = _KnownMethods.KnownDevices.FindInterfaces(true, false).ToArray();

					if (_LastKnownDevices != null && _KnownMethods != null)
					{
						// Interfaces are grouped per USB device, and entries whose Context is not
						// a list item are dropped. A device with one provider becomes a
						// DeviceItem; one with several becomes a MultiDeviceItem that prefers the
						// currently selected interface ID.
						foreach (var group in _LastKnownDevices.GroupBy(r => r.Device))
						{
							var subDevices = group.Where(r => r.Context is MethodOrDeviceItemBase).ToArray();

							if (subDevices.Length == 0)
								continue;

							DeviceItem newItem;
							if (subDevices.Length == 1)
								newItem = new DeviceItem(subDevices[0], (MethodOrDeviceItemBase)subDevices[0].Context, _DebugInterfaceTagManager);
							else
							{
								newItem = new MultiDeviceItem(subDevices, currentSelectedDevice?.Device.Interface?.ID, _DebugInterfaceTagManager);
								((MultiDeviceItem)newItem).PropertyChanged += MultiDevice_PropertyChanged;
							}

							Items.Add(newItem);
							// An exact match on instance ID comes first. A device known only by
							// serial number (such as one restored from settings) matches on serial
							// number, and then only if the previously requested interface is among
							// this device's providers or none was requested.
							if (currentSelectedDevice?.Device.Device.InstanceID != null)
							{
								if (group.Key.InstanceID == currentSelectedDevice?.Device.Device.InstanceID)
									deviceToReselect = newItem;
							}
							else if (currentSelectedDevice?.Device.Device.SerialNumber != null)
							{
								if (group.Key.SerialNumber == currentSelectedDevice?.Device.Device.SerialNumber)
								{
									string requestedInterface = currentSelectedDevice?.Device.Interface?.ID;
									if (requestedInterface == null || subDevices.FirstOrDefault(it => it.Interface?.ID == requestedInterface).Interface != null)
										deviceToReselect = newItem;
								}
							}

							// Fallback match by interface type. Null IDs are filtered out, so the
							// empty string never matches. For example, if the selected probe with
							// serial A is unplugged and probe B with the same interface appears, B
							// becomes the candidate, and a later group overwrites an earlier one.
							// A group with the saved device's interface also drops that saved
							// placeholder.
							var safeInterfaceIds = group.Select(d => d.Interface?.ID).Where(v => v != null).ToHashSet();
							if (safeInterfaceIds.Count > 0)
							{
								if(safeInterfaceIds.Contains(currentSelectedDevice?.Device.Interface?.ID ?? ""))
									deviceNearestForMethodToReselect = newItem;
								if (safeInterfaceIds.Contains(unmatchedPrevItem?.Device.Interface?.ID ?? ""))
									unmatchedPrevItem = null;
							}
						}
					}

					// An exact device match beats an interface-only match. If neither exists, the
					// current device is kept at the top as a disconnected entry so the selection
					// is not lost.
					var newDevice = deviceToReselect ?? deviceNearestForMethodToReselect;
					if (newDevice != null)
						newSelection = newDevice;
					else if (currentSelectedDevice != null)
						Items.Insert(0, currentSelectedDevice);

					//Keep the previously selected device even if it's currently disconnected.
					if (unmatchedPrevItem != null && unmatchedPrevItem != currentSelectedDevice)
						Items.Insert(0, unmatchedPrevItem);

					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NoDevicesHintVisibility)));
				}

				// A changed selection goes through the setter. An unchanged one is reassigned at
				// ContextIdle and re-announced, because clearing Items loses the combo box
				// highlight; the setter alone would return early on an equal value. The deferred
				// step is skipped if another selection happened in between.
				if (newSelection != _SelectedItem)
				{
					_DeviceAutoselectedSinceListUpdate = true;
					this.SelectedItem = newSelection;
				}
				else
				{
					_DeviceAutoselectedSinceListUpdate = false;
					Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
					{
						if (_DeviceAutoselectedSinceListUpdate)
							return;
						_DelayedWorkaroundComboBoxUpdateNotificationInProgress++;
						try
						{
							SelectedItem = newSelection;
							PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedItem)));	//This forces the ComboBox to update its item highlight.
						}
						finally
						{
							_DelayedWorkaroundComboBoxUpdateNotificationInProgress--;
						}
					}));
				}
			}

			/// <summary>
			/// Switching the provider of the selected multi-interface device rebinds it. The
			/// previous value is passed as null, so a cancelled bind leaves nothing selected.
			/// </summary>
			private void MultiDevice_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				if (sender == SelectedItem && e.PropertyName == nameof(MultiDeviceItem.SelectedProviderIndex))
					UpdateSelectedConfigurator(false, _SelectedItem, null);
			}

			public ObservableCollection<MethodOrDeviceItemBase> Items { get; } = new ObservableCollection<MethodOrDeviceItemBase>();
			public BSPEngine.ICustomDebugMethodConfigurator SelectedConfigurator { get; private set; }

			MethodOrDeviceItemBase _SelectedItem;
			MethodOrDeviceItemBase _LastNonNullSelectedItem;

			/// <summary>
			/// A null value clears the selection but keeps the configurator and
			/// _LastNonNullSelectedItem, so returning to that same item does not rebuild the
			/// configurator. A MultiDeviceItem inherits the interface choice of a previously
			/// selected MultiDeviceItem.
			/// </summary>
			public MethodOrDeviceItemBase SelectedItem
			{
				get => _SelectedItem;
				set
				{
					if (value == _SelectedItem)
						return;

					var prevValue = _SelectedItem;
					_SelectedItem = value;

					if (value is MultiDeviceItem)
					{
						var mdi = value as MultiDeviceItem;
						if (prevValue is MultiDeviceItem)
							mdi.SelectInterface(prevValue as MultiDeviceItem);
					}

					if (value == null)
						return;

					if (value == _LastNonNullSelectedItem && SelectedConfigurator != null)
						return;

					bool suppressPropertyChangeHandlers = false;

					// Reselecting the same method on a device with the same serial number (for
					// example, the same probe re-detected with a new instance) still rebinds, but
					// its notifications are flagged so the outer control raises no change events.
					var prevDevice = _LastNonNullSelectedItem as DeviceItem;
					if (prevDevice != null)
					{
						var newDevice = value as DeviceItem;
						if (newDevice != null && prevDevice.Method == newDevice.Method && prevDevice.Device.Device.SerialNumber != null && prevDevice.Device.Device.SerialNumber == newDevice.Device.Device.SerialNumber)
							suppressPropertyChangeHandlers = true;
					}

					_LastNonNullSelectedItem = value;
					UpdateSelectedConfigurator(suppressPropertyChangeHandlers, value, prevValue);
				}
			}

			/// <summary>
			/// Binding goes through the item's cached Select. PackageInstalledException reloads the
			/// packages and returns early, so the notifications at the end are not raised on that
			/// path.
			/// </summary>
			void UpdateSelectedConfigurator(bool suppressPropertyChangeHandlers, MethodOrDeviceItemBase value, MethodOrDeviceItemBase prevValue)
			{
				try
				{
					BoundDebugMethod bound = null;
					try
					{
						bound = value.Select(this);
					}
					catch(PackageInstalledException)
					{
						OnPackagesUpdated();
						return;
					}

					// The outgoing configurator's configuration is carried over to the new one,
					// and the configuration from the reference is used only when there was none.
					// Dictionary configurations may be converted by the method's controller, and
					// the original is kept if the conversion returns null. Items that bind to null
					// end up with no configurator.
					var existingConfiguration = SelectedConfigurator?.Configuration;
					SelectedConfigurator = bound?.ProvideConfiguratorOrThrow(_Host);
					if (SelectedConfigurator != null)
					{
						var configurationToLoad = (existingConfiguration ?? _InitialConfigurationObject);
						if (configurationToLoad is Dictionary<string, string> &&  bound.Method.Controller != null)
							configurationToLoad = bound.Method.Controller.TryConvertLegacyConfiguration(_Host, bound.Method.Directory, configurationToLoad as Dictionary<string, string>) ?? configurationToLoad;

						SelectedConfigurator.SetConfiguration(configurationToLoad, bound.InterfaceInstance);
						// Each settings edit is reported as a ConfiguredMethod change, which the
						// outer control turns into SettingsChanged.
						SelectedConfigurator.SettingsChanged += (s, e) =>
						{
							PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConfiguredMethod)));
						};
						PropagateRemoteHostingContext();
						SelectedConfiguratorLoaded?.Invoke();
					}

				}
				catch (OperationCanceledException)
				{
					_SelectedItem = prevValue;
					_LastNonNullSelectedItem = prevValue;
				}
				catch (Exception ex)
				{
					// Any other failure is shown in place of the settings through an error
					// configurator, rather than propagating.
					SelectedConfigurator = new BSPConfiguratorErrorControl(ex);
				}
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgsEx(nameof(SelectedItem), suppressPropertyChangeHandlers));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgsEx(nameof(SelectedConfigurator), suppressPropertyChangeHandlers));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgsEx(nameof(SecondaryMethodSelectorVisibility), suppressPropertyChangeHandlers));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgsEx(nameof(ShowRemoteHostSelector), suppressPropertyChangeHandlers));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgsEx(nameof(NoDevicesHintVisibility), suppressPropertyChangeHandlers));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgsEx(nameof(ConnectionTestVisibility), suppressPropertyChangeHandlers));
			}

			/// <summary>
			/// Applies only to remote method entries whose configurator supports hosting context.
			/// When the wanted host differs from the open target, the old connection is closed and
			/// a new one opened in the background; the completion re-enters this method, which then
			/// hands the context over. With no host set, the context is cleared to null.
			/// </summary>
			private void PropagateRemoteHostingContext()
			{
				if (SelectedConfigurator is ICustomDebugMethodConfigurator2 cdmc && ShowRemoteHostSelector)
				{
					RemoteHostSettings effectiveHostSettings = ShowRemoteHostSelector ? RemoteHost : null;
					if (!object.Equals(_TargetController?.RemoteSettings, effectiveHostSettings))
					{
						ActionDisposable.DisposeAndClear(ref _TargetController);
						if (effectiveHostSettings != null)
						{
							LoadProgressMessage = new BasicStatusMessage("Connecting to " + effectiveHostSettings.HostName + "...", -1);
							HostHelpers.RunBackgroundOpWithInvokedCompleter(Dispatcher.CurrentDispatcher, () => HostHelpers.AppServices.HostConnectionFactory.OpenTarget(
								effectiveHostSettings, AccessFlags8.None, null), x =>
							{
								LoadProgressMessage = null;
								ActionDisposable.DisposeAndClear(ref _TargetController);
								_TargetController = x;
								PropagateRemoteHostingContext();
							}
								, exception =>
								{
									LoadProgressMessage = new BasicStatusMessage(exception);
								}, null);
							return;
						}
					}

					Logger.Logger6.WriteLine($"{cdmc}.SetRemoteHostingContext({effectiveHostSettings})");
					if (_TargetController == null)
						cdmc.SetRemoteHostingContext(null);
					else
						cdmc.SetRemoteHostingContext(new RemoteContext.RemoteHostingContext(_TargetController, RemoteParameters, false));
				}
			}

			public event Action SelectedConfiguratorLoaded;

			/// <summary>
			/// Rebuilds the database from _MCU, which may be the synthesized one, and refreshes the
			/// list synchronously.
			/// </summary>
			public void OnPackagesUpdated()
			{
				HostHelpers.InitializeStatics();
				_KnownMethods = new DebugMethodDatabase(_MCU, _KernelContext);
				UpdateItemList(true);
			}

			public BasicStatusMessage LoadProgressMessage
			{
				get => _LoadProgressMessage;
				set
				{
					_LoadProgressMessage = value;
					OnPropertyChanged(nameof(LoadProgressMessage));
				}
			}

			BasicStatusMessage _LoadProgressMessage;
			bool _ShowMethodView;
			readonly RegistryStore _Settings;
			RemoteHostSettings _RemoteHost;
			RemoteHostingParameters _RemoteParameters;
			TargetController _TargetController;

			public event PropertyChangedEventHandler PropertyChanged;

			DebugInterfaceTagStore _DebugInterfaceTagManager = new DebugInterfaceTagStore();

			/// <summary>
			/// Built fresh on each read. In method view the interface fields stay default, so
			/// InterfaceID and InterfaceSerialNumber come out null. In device view a device without
			/// a method yields null, as does any selection that has no method.
			/// </summary>
			public ConfiguredDebugMethod ConfiguredMethod
			{
				get
				{
					KnownInterfaceInstance dev = new KnownInterfaceInstance();

					LoadedBSP.LoadedDebugMethod method;
					if (_ShowMethodView)
						method = (_SelectedItem as LoadedMethodItem)?.Method;
					else
					{
						var device = _SelectedItem as DeviceItem;
						if (device == null)
							return null;

						dev = device.Device;
						method = device?.Method;
					}

					if (method == null)
						return null;

					bool binaryConfigSection = false;
					var cfgData = SelectedConfigurator?.Configuration;

					// Dictionary configurations are converted to a PropertyDictionary and
					// serialized with the last SaveObjectToNode argument false; other objects are
					// serialized with it true.
					if (cfgData is Dictionary<string, string> dict)
					{
						binaryConfigSection = true;
						cfgData = PropertyDictionary.MakePropertyDictionary(dict);
					}

					var cfg = XmlTools.SaveObjectToNode(cfgData, "Configuration", !binaryConfigSection);


					var reference = new DebugMethodReference { ID = method.Method.ID, Configuration = cfg, InterfaceID = dev.Interface?.ID, InterfaceSerialNumber = dev.Device.SerialNumber };
					// The remote host and parameters are stored only for "run remotely" entries in
					// method view; the host node is written only when a host is set.
					if (_ShowMethodView)
					{
						if ((_SelectedItem as LoadedMethodItem)?.IsRemote == true)
						{
							if (RemoteHost != null)
								reference.RemoteHost = XmlTools.SaveObjectToNode(RemoteHost, "RemoteHost", false);
							reference.RemoteParameters = RemoteParameters;
						}
					}

					return new ConfiguredDebugMethod(method, reference, m => new DebugMethodController(m));
				}
			}

			/// <summary>
			/// Stops the periodic rescans and closes any remote target connection.
			/// </summary>
			public void Dispose()
			{
				_RefreshTimer.IsEnabled = false;
				ActionDisposable.DisposeAndClear(ref _TargetController);
			}

			/// <summary>
			/// Does nothing unless the constructor created _Settings. The mode is stored only when
			/// device types exist. The method ID is stored only for a LoadedMethodItem selection,
			/// so a device selection leaves the stored method unchanged.
			/// </summary>
			public void SaveDefaults()
			{
				if (_Settings != null)
				{
					if (!_KnownMethods.KnownDevices.IsEmpty)
						_Settings.SetDefaultValue(_ShowMethodView ? ModeNames.Methods : ModeNames.Devices);
					var m = SelectedItem as LoadedMethodItem;
					if (m != null)
						_Settings.SetValue(_MCU.BSP.BSP.PackageID, m.ID);
				}
			}

			public Visibility ModeSelectorVisibility { get; private set; }
			public Visibility InverseModeSelectorVisibility => ModeSelectorVisibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;

			/// <summary>
			/// Visible only when device view shows a device that has several interfaces to choose
			/// from.
			/// </summary>
			public Visibility SecondaryMethodSelectorVisibility
			{
				get
				{
					if (_ShowMethodView || !(_SelectedItem is MultiDeviceItem))
						return Visibility.Collapsed;
					else
						return Visibility.Visible;
				}
			}

			/// <summary>
			/// True only in method view with a "run remotely" entry selected.
			/// </summary>
			public bool ShowRemoteHostSelector
			{
				get => _ShowMethodView ? (_SelectedItem as LoadedMethodItem)?.IsRemote ?? false : false;
			}

			public string ToolLocationPrompt => (SelectedConfigurator as ICustomDebugMethodConfigurator2)?.ToolLocationPrompt ?? "Tool Location:";

			/// <summary>
			/// Visible only in device view when no entries, not even disconnected placeholders, are
			/// listed.
			/// </summary>
			public Visibility NoDevicesHintVisibility => (_ShowMethodView || Items.Count > 0) ? Visibility.Collapsed : Visibility.Visible;

			public LoadedBSP.LoadedDebugMethod CurrentMethod => (SelectedItem as LoadedMethodItem)?.Method ?? (SelectedItem as DeviceItem)?.Method;

			public Visibility ConnectionTestVisibility => CurrentMethod?.Controller?.SupportsConnectionTesting == true ? Visibility.Visible : Visibility.Collapsed;

			/// <summary>
			/// The three notifications go out before the list is rebuilt. Switching to device view
			/// also starts a scan immediately, and the list is rebuilt for the new mode.
			/// </summary>
			public bool ShowMethodView
			{
				get { return _ShowMethodView; }
				set
				{
					if (_ShowMethodView == value)
						return;
					_ShowMethodView = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowMethodView)));
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowDeviceView)));
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NoDevicesHintVisibility)));

					if (!_ShowMethodView)
						_RefreshTimer_Tick(null, null);

					UpdateItemList();
				}
			}

			public bool ShowDeviceView { get => !ShowMethodView; set => ShowMethodView = !value; }

			void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

			/// <summary>
			/// Equal settings are ignored. A new host is registered as a file-system accessor in
			/// the control's resources, and the hosting context is pushed again.
			/// </summary>
			public RemoteHostSettings RemoteHost
			{
				get => _RemoteHost;
				set
				{
					if (RemoteHostSettings.AreEqual(_RemoteHost, value))
						return;

					_RemoteHost = value;
					OnPropertyChanged(nameof(RemoteHost));
					RemoteFSAccessor.RegisterFSAccessor(_Control.Resources, value, null);
					PropagateRemoteHostingContext();
				}
			}

			/// <summary>
			/// The private setter is used when restoring a reference. The mode and path setters
			/// below create the parameters object on first use and change it in place, so they do
			/// not raise a RemoteParameters change.
			/// </summary>
			public RemoteHostingParameters RemoteParameters { get => _RemoteParameters; private set { _RemoteParameters = value; OnPropertyChanged(nameof(RemoteParameters)); OnPropertyChanged(nameof(RemoteToolMode)); OnPropertyChanged(nameof(RemoteToolPath)); PropagateRemoteHostingContext(); } }
			public RemoteToolMode RemoteToolMode
			{
				get => _RemoteParameters?.Mode ?? RemoteToolMode.Auto;
				set
				{
					if (_RemoteParameters == null)
						_RemoteParameters = new RemoteHostingParameters();
					_RemoteParameters.Mode = value;
					OnPropertyChanged(nameof(RemoteToolMode));
					PropagateRemoteHostingContext();
				}
			}
			public string RemoteToolPath
			{
				get => _RemoteParameters?.ExplicitPath;
				set
				{
					if (_RemoteParameters == null)
						_RemoteParameters = new RemoteHostingParameters();
					_RemoteParameters.ExplicitPath = value;
					OnPropertyChanged(nameof(RemoteToolPath));
					PropagateRemoteHostingContext();
				}
			}

			/// <summary>
			/// Requires a method whose controller supports connection testing, and a non-null _MCU.
			/// It builds a remote context from the MCU's build-system variables and the most recent
			/// project context, if the resource provider is found, then starts the GDB stub and
			/// shows the test window modally. The stub's terminal session is terminated and
			/// disposed whatever happens.
			/// </summary>
			public void TestDebugConnection()
			{
				var ctx = ConfiguredMethod;
				if (ctx == null || ctx.Controller?.SupportsConnectionTesting != true)
					throw new Exception("Cannot test the current debug method");
				var cfgArgsProviderx = _Control.TryFindResource("DravidorProjectContextProvider") as IProjectContextSource;
				using (var dme = new RemoteContext(_MCU.BuildSystemDictionary(HostHelpers.BspManager.Directories), _MCU, ctx, null, cfgArgsProviderx?.GetMostRecentProjectContext()))
				{
					var context = new DebugStartContext() { ResolvedDevices = DebugStateHelper.ResolveDevices(ctx, null, true), Method = ctx, Configuration = ctx.LoadConfigurationObject(ctx.Context.Configuration), RemoteContext = dme.RemoteContext };
					Logger.Logger6.WriteLine($"Testing debug method with {context.RemoteContext}, remote={ShowRemoteHostSelector}");
					using (var gdb = ctx.Controller.StartGDBStub(dme, context))
					{
						try
						{
							var supportsSimpleSecondarySteps = _Host.AdvancedModeContext is IKernelModeDebugContext;
							var wnd = new DebugMethodTestWindow(gdb, SelectedConfigurator, supportsSimpleSecondarySteps, ShowRemoteHostSelector ? RemoteHost?.HostName : null);
							HostHelpers.ShowWindowDialog(wnd);
						}
						finally
						{
							(gdb.Tool as ITerminalSession)?.TerminateProgram();
							(gdb.Tool as ITerminalSession)?.Dispose();
						}
					}
				}
			}

			/// <summary>
			/// Runs a scan with the second flag set and discards the result; it is called only from
			/// the copy-instance-ID action.
			/// </summary>
			public void DebugDuplicateDeviceElimination()
			{
				_KnownMethods.KnownDevices.FindInterfaces(true, true);
			}

			/// <summary>
			/// Pairs a loaded method with the device interface it is bound to. The configurator
			/// created by its controller is cached per instance. A memberwise Clone shares that
			/// cached configurator, so a device bound to an already-used method reuses the same
			/// configurator object.
			/// </summary>
			public class BoundDebugMethod
			{
				public LoadedBSP.LoadedDebugMethod Method;
				public KnownInterfaceInstance InterfaceInstance;
				private ICustomDebugMethodConfigurator _CreatedConfigurator;
				private string _ShortAssemblyNamePrefix;
				/// <summary>
				/// Tries each source in order: the controller's own configurator, created once. A
				/// named controller class that failed to load throws its load error. Next comes a
				/// legacy extension adapter, and last a property list built from the GDB server
				/// arguments and additional properties. The adapter and the property list are not
				/// cached, so each call builds a new one.
				/// </summary>
				public ICustomDebugMethodConfigurator ProvideConfiguratorOrThrow(IBSPConfiguratorHost host)
				{
					if (_CreatedConfigurator == null && Method.Controller != null)
					{
						try
						{
							_ShortAssemblyNamePrefix = Method.Controller.GetType().Assembly.GetName().Name + ",";
							// While the configurator is created, requests for any assembly whose
							// full name starts with the controller assembly's simple name and a
							// comma resolve to the already-loaded controller assembly, whatever
							// version is requested.
							AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
							_CreatedConfigurator = Method.Controller.CreateConfigurator(Method, host);
						}
						finally
						{
							AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
						}
					}

					if (_CreatedConfigurator == null)
					{
						if (Method.Controller == null && !string.IsNullOrEmpty(Method.Method.ControllerClass))
							throw Method.LoadException ?? new Exception($"Failed to load {Method.Method.ControllerClass} from {Method.Package?.ExtensionDLL}. Please try reinstalling the debug package.");

						var adapter = Method.Extension?.CreateConfigurator(host.MCU, Method.Method);
						if (adapter != null)
							return new LegacyDebugMethodConfiguratorAdapter(adapter, Method.LiveMemoryEngine != null);

						PropertyList list = new PropertyList();
						var dmm = Method.Method;
						if (dmm != null && dmm.GDBServerArguments != null && dmm.GDBServerArguments.Properties != null)
							list.Import(dmm.GDBServerArguments.Properties);
						if (dmm.AdditionalProperties != null)
							list.Import(dmm.AdditionalProperties);
						return new PropertyBasedDebugConfigurator(list, Method.LiveMemoryEngine != null);
					}

					return _CreatedConfigurator;

				}

				private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
				{
					if (_ShortAssemblyNamePrefix != null && args.Name.StartsWith(_ShortAssemblyNamePrefix))
						return Method.Controller?.GetType().Assembly;
					return null;
				}

				public BoundDebugMethod Clone() => (BoundDebugMethod)MemberwiseClone();
			}

			/// <summary>
			/// Select caches the DoSelect result per item. Null results and exceptions are not
			/// cached, so such items are re-evaluated on every selection; ResetCache forces
			/// rebinding after a multi-device provider change.
			/// </summary>
			public abstract class MethodOrDeviceItemBase : NotifyPropertyChangedImpl
			{
				public abstract string Name { get; }
				public abstract DebugMethodIcon Icon { get; }
				private BoundDebugMethod _CachedValue;
				bool _IsEditingTag;

				protected abstract BoundDebugMethod DoSelect(Controller controller);
				protected void ResetCache() => _CachedValue = null;

				public BoundDebugMethod Select(Controller controller)
				{
					if (_CachedValue == null)
						_CachedValue = DoSelect(controller);
					return _CachedValue;
				}

				public virtual IEnumerable Providers => null;
				public virtual int SelectedProviderIndex { get; set; }

				public override string ToString() => Name;

				public bool IsEditingTag
				{
					get => _IsEditingTag;
					set
					{
						_IsEditingTag = value;
						OnPropertyChanged(nameof(IsEditingTag));
					}
				}
				public virtual bool CanEditTag => false;
				public virtual string Tag { get; set; }

			}

			/// <summary>
			/// One method can appear twice, once local and once "run remotely". Remote entries get
			/// the Linux icon, methods without a package get the Custom icon, and the rest get the
			/// Chip icon.
			/// </summary>
			public class LoadedMethodItem : MethodOrDeviceItemBase
			{
				public readonly LoadedBSP.LoadedDebugMethod Method;
				public readonly bool IsRemote;
				public LoadedMethodItem(LoadedBSP.LoadedDebugMethod method, bool isRemote = false) { IsRemote = isRemote; Method = method; }
				public string ID => Method.Method.ID;
				public string InterfaceHint => Method.Method.InterfaceHint;
				public override string Name => Method.Method.UserFriendlyName +(IsRemote ? " (run remotely)" : "");
				public override DebugMethodIcon Icon => IsRemote ? DebugMethodIcon.Linux : (Method.Package == null ? DebugMethodIcon.Custom : DebugMethodIcon.Chip);
				protected override BoundDebugMethod DoSelect(Controller controller) => new BoundDebugMethod { Method = Method };

				public bool MatchesReference(DebugMethodReference methodRef)
				{
					if (ID != methodRef.ID)
						return false;
					if (IsRemote != (methodRef.RemoteHost != null))
						return false;
					return true;
				}

			}

			/// <summary>
			/// Thrown after a successful download so the controller reloads the packages instead of
			/// binding the placeholder item.
			/// </summary>
			class PackageInstalledException : Exception { DebugMethodSummary Method;  public PackageInstalledException(DebugMethodSummary method) : base("The debug method package was installed successfully") { Method = method; } }

			/// <summary>
			/// A method offered by the package catalog but not installed. Selecting it never
			/// returns a binding: declining the prompt cancels, and installing throws
			/// PackageInstalledException.
			/// </summary>
			public class AvailableMethodItem : MethodOrDeviceItemBase
			{
				VisualGDB.Backend.DownloadablePackageCatalog.EDPSummary _Package;
				public readonly DebugMethodSummary Method;

				public AvailableMethodItem(VisualGDB.Backend.DownloadablePackageCatalog.EDPSummary pkg, DebugMethodSummary mtd)
				{
					_Package = pkg;
					Method = mtd;
				}

				public override string Name => Method.UserFriendlyName;
				public string InterfaceHint => Method.InterfaceHint;
				public override DebugMethodIcon Icon => DebugMethodIcon.Download;
				protected override BoundDebugMethod DoSelect(Controller controller)
				{
					if (!MessageDialogs.AskYesNo($"Do you want to download and install {_Package.PackageDescription}?"))
						throw new OperationCanceledException();

					var job = _Package.ToInstallationJob(null);

					PackageDownloader.InstallPackages(new List<PackageDownloader.DownloadEntry> { job }, false);
					throw new PackageInstalledException(Method);
				}
			}

			/// <summary>
			/// Binds to null, so selecting it leaves no configurator.
			/// </summary>
			public class UnavailableMethodItem : MethodOrDeviceItemBase
			{
				private readonly string _ID;

				public UnavailableMethodItem(string id) { _ID = id; }

				public override string Name => _ID + " (unavailable)";
				public override DebugMethodIcon Icon => DebugMethodIcon.Unknown;
				protected override BoundDebugMethod DoSelect(Controller controller) => null;
			}

			/// <summary>
			/// One physical device paired with the list item (method) that drives it. Its tag is
			/// read from the tag store on first access and cached. Setting Tag changes only the
			/// local copy; CommitTagEdit writes it to the store, and RollbackTagEdit reloads it.
			/// </summary>
			public class DeviceItem : MethodOrDeviceItemBase
			{
				public KnownInterfaceInstance Device { get; protected set; }
				protected MethodOrDeviceItemBase _BaseItem;
				private readonly DebugInterfaceTagStore _TagManager;

				public DeviceItem(KnownInterfaceInstance dev, MethodOrDeviceItemBase item, DebugInterfaceTagStore tagManager)
				{
					Device = dev;
					_BaseItem = item;
					_TagManager = tagManager;
				}

				public virtual string SerialNumber => "USB S/N: " + Device.Device.SerialNumber;

				public virtual bool IsCOMPort => Device.COMPortNumber != null;

				private bool _TagFetched;
				private string _Tag;

				/// <summary>
				/// True only when the device has a non-empty tag.
				/// </summary>
				public override bool CanEditTag => !string.IsNullOrEmpty(Tag);
				public override string Tag
				{
					get
					{
						if (!_TagFetched)
						{
							_TagFetched = true;
							_Tag = _TagManager.GetDeviceTag(Device.Device);
						}

						return _Tag.NullIfEmpty();
					}
					set
					{
						_Tag = value;
						OnPropertyChanged(nameof(Tag));
						OnPropertyChanged(nameof(CanEditTag));
					}
				}

				public void CommitTagEdit()
				{
					_TagManager.SetDeviceTag(Device.Device, _Tag);
					IsEditingTag = false;
				}
				public void RollbackTagEdit()
				{
					if (IsEditingTag)
					{
						_Tag = _TagManager.GetDeviceTag(Device.Device);
						OnPropertyChanged(nameof(Tag));
						IsEditingTag = false;
					}
				}

				/// <summary>
				/// Null unless the setting to show USB instance IDs is enabled; the copy command
				/// relies on this.
				/// </summary>
				public virtual string InstanceID => HostHelpers.AppServices.AppSettings.Embedded.Other.ShowUSBInstanceIDs ? Device.Device.InstanceID : null;

				public override string Name
				{
					get
					{
						// A COM port number takes precedence, then the interface name, then "???".
						// No instance ID (for example, a device restored from saved settings)
						// marks the entry as unavailable.
						var name = Device.COMPortNumber != null ? "COM" + Device.COMPortNumber : (Device.Interface?.Name ?? "???");
						if (Device.Device.InstanceID == null)
							name += " (unavailable)";
						return name;
					}
				}

				public override DebugMethodIcon Icon => Device.Device.InstanceID == null ? DebugMethodIcon.Unknown : DebugMethodIcon.USB;

				public LoadedBSP.LoadedDebugMethod Method => (_BaseItem as LoadedMethodItem)?.Method;

				/// <summary>
				/// The base item's binding is cloned before the interface is attached, so the base
				/// item's cached binding keeps no device.
				/// </summary>
				protected override BoundDebugMethod DoSelect(Controller controller)
				{
					if (_BaseItem == null)
						return null;

					var m = _BaseItem.Select(controller).Clone();
					m.InterfaceInstance = Device;
					return m;
				}

				public void StartEdit()
				{
					IsEditingTag = true;
				}
			}

			public partial class MultiDeviceItem : DeviceItem
			{
				/// <summary>
				/// _Providers and _Devices are parallel arrays indexed by SelectedProviderIndex,
				/// and _BaseDev supplies the displayed name, serial number and COM port.
				/// </summary>
				private MethodOrDeviceItemBase[] _Providers;
				private KnownInterfaceInstance[] _Devices;
				private int _SelectedProviderIndex;
				private KnownInterfaceInstance _BaseDev;

				public override string Name
				{
					get
					{
						var name = _BaseDev.COMPortNumber != null ? "COM" + _BaseDev.COMPortNumber : _BaseDev.Interface.Name;
						if (_BaseDev.Device.InstanceID == null)
							name += " (unavailable)";
						return name;
					}
				}
				public override string SerialNumber => "USB S/N: " + _BaseDev.Device.SerialNumber;
				public override bool IsCOMPort => _BaseDev.COMPortNumber != null;

				public override IEnumerable Providers => _Providers;
				/// <summary>
				/// An out-of-range index clears the device and the base item, so binding yields
				/// null. A valid index switches both and drops the cached binding; the change event
				/// then makes the controller rebind if this item is selected.
				/// </summary>
				public override int SelectedProviderIndex
				{
					get { return _SelectedProviderIndex; }
					set
					{
						_SelectedProviderIndex = value;
						if (value < 0 || value >= _Devices.Length)
						{
							Device = default(KnownInterfaceInstance);
							_BaseItem = null;
						}
						else
						{
							Device = _Devices[value];
							_BaseItem = _Providers[value];
						}
						ResetCache();
						OnPropertyChanged(nameof(SelectedProviderIndex));
					}
				}

				/// <summary>
				/// Carries the interface choice across devices. For example, if the previous item
				/// had interface X selected and this item offers X at index 0, index 0 is selected.
				/// Nothing changes if there is no match or the other item has no interface.
				/// </summary>
				public void SelectInterface(MultiDeviceItem anotherItem)
				{
					var selectedInterfaceHint = anotherItem.Device.Interface?.ID;
					if (selectedInterfaceHint == null)
						return;

					int? idx = Enumerable.Range(0, _Devices.Length).Select(i => (int?)i).FirstOrDefault(i => _Devices[i.Value].Interface?.ID == selectedInterfaceHint);
					if (idx != null)
						SelectedProviderIndex = idx.Value;
				}
			}

			/// <summary>
			/// Lets handlers see the suppress flag that the SelectedItem setter computed for the
			/// same-probe case.
			/// </summary>
			public class PropertyChangedEventArgsEx : PropertyChangedEventArgs
			{
				public bool SuppressPropertyChangeHandlers;
				public PropertyChangedEventArgsEx(string propertyName, bool suppressPropertyChangeHandlers) : base(propertyName) { SuppressPropertyChangeHandlers = suppressPropertyChangeHandlers; }
			}

			/// <summary>
			/// Collects the selectable methods. A kernel-mode context supplies its own methods;
			/// otherwise the BSP's known methods and the manager's methods are used, and with
			/// neither the database stays empty. The session may rewrite the sequence. The first
			/// method with each ID wins; the remote variant is added after it when the controller
			/// supports remote hosting and the feature gate allows it.
			/// </summary>
			class DebugMethodDatabase
			{
				public readonly KnownDeviceList KnownDevices = new KnownDeviceList();
				public List<MethodOrDeviceItemBase> MethodItems = new List<MethodOrDeviceItemBase>();

				public DebugMethodDatabase(BSPEngine.LoadedBSP.ConfiguredMCU mcu, IKernelModeDebugContextImpl ctx)
				{
					var knownIDs = new HashSet<string>();
					IEnumerable<LoadedBSP.LoadedDebugMethod> methods;
					if (ctx != null)
						methods = ctx.AllMethods;
					else if (mcu?.BSP != null)
						methods = (mcu.BSP.KnownDebugMethods.EnsureNotNull()).Concat(HostHelpers.BspManager.GetDebugMethods(mcu.BSP));
					else
						return;

					HostHelpers.AppServices.Session.LoadDebugMethods(mcu, ref methods);

					foreach (var m in methods)
					{
						if (!knownIDs.Contains(m.Method.ID))
						{
							var item = new LoadedMethodItem(m);
							KnownDevices.Register(m, item);
							MethodItems.Add(item);
							knownIDs.Add(m.Method.ID);
							if (m.Controller is IDebugMethodController2 c2 && (c2.Capabilities & DebugMethodControllerCapabilities.RemoteHosting) != 0 && FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Writer, false))
								MethodItems.Add(new LoadedMethodItem(m, true));
						}
					}
					// Catalog packages are offered only outside kernel-mode contexts, and catalog
					// failures leave just the installed methods. Fallback methods are appended
					// last without checking for duplicate IDs.
					if (ctx == null)
					{
						try
						{
							var edps = PackageCatalogManager.GetPackageCatalog(false, PackageCatalogManager.CatalogFlags.None);
							if (edps?.Packages != null)
							{
								foreach (var p in edps.Packages.OfType<VisualGDB.Backend.DownloadablePackageCatalog.EDPSummary>())
								{
									if (!p.IsOldVersion)
									{
										// A package is kept only if its regex matches the
										// toolchain's GNU target ID or its compatible target ID;
										// for example, target "arm-eabi" passes regex "^arm-". An
										// invalid regex is ignored, and the filter is treated as
										// passed.
										if (p.GNUTargetRegex != null)
										{
											try
											{
												var rx = new Regex(p.GNUTargetRegex);
												if (!rx.IsMatch(mcu.BSP.Toolchain?.Toolchain.GNUTargetID ?? "") && (string.IsNullOrEmpty(mcu.BSP.Toolchain?.Toolchain?.CompatibleTargetID) || !rx.IsMatch(mcu.BSP.Toolchain.Toolchain.CompatibleTargetID)))
													continue;
											}
											catch
											{
											}
										}
										// Packages matching the negative BSP filter are skipped,
										// and those with a positive filter must match it. In both
										// cases an invalid pattern leaves the package in.
										if (!string.IsNullOrEmpty(p.NegativeBSPFilter))
										{
											try
											{
												if (Regex.IsMatch(mcu.BSP.BSP.PackageID, p.NegativeBSPFilter))
													continue;
											}
											catch
											{
											}
										}

										if (!string.IsNullOrEmpty(p.BSPFilter))
										{
											try
											{
												if (!Regex.IsMatch(mcu.BSP.BSP.PackageID, p.BSPFilter))
													continue;
											}
											catch
											{
											}
										}

										foreach (var m in p.Methods.EnsureNotNull())
										{
											if (!knownIDs.Contains(m.ID))
											{
												var item = new AvailableMethodItem(p, m);
												KnownDevices.Register(m, item);
												MethodItems.Add(item);
												knownIDs.Add(m.ID);
											}
										}
									}
								}

							}
						}
						catch
						{
						}

						foreach (var m in FallbackBspProvider.Fallback.KnownDebugMethods)
							MethodItems.Add(new LoadedMethodItem(m));
					}
				}
			}

			public enum DebugMethodIcon
			{
				None,
				USB,
				Chip,
				Download,
				Custom,
				Linux,
				Unknown
			}

			/// <summary>
			/// Values stored as the registry default to remember which view was last used.
			/// </summary>
			private static class ModeNames
			{
				public const string Devices = "devices";
				public const string Methods = "methods";
			}
		}

		/// <summary>
		/// Uses the themed popup style's resources when theme colors are enabled and the style is
		/// found, otherwise the resources of the configurator host element.
		/// </summary>
		public ResourceDictionary LoadConfiguratorResources()
		{
			ResourceDictionary result = null;
			if (UseVsThemeColors)
				result = (TryFindResource("VsWpfPopupWindowStyle") as Style)?.Resources;
			return result ?? configuratorHost.Resources;
		}

		public string AutomationID { get; private set; }
		public bool UseVsThemeColors { get; set; }

		public void SetAutomationID(string id)
		{
			AutomationID = id;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutomationID)));
		}

		/// <summary>
		/// The method list is rebuilt after the package manager closes, however the dialog ended.
		/// </summary>
		private void DownloadEDP_Click(object sender, RoutedEventArgs e)
		{
			var wnd = new VisualGDB.GUI.WPF.PackageManagerWindow(null, FixedPackageFilter.EDPs, ToolchainType.Unknown);
			HostHelpers.ShowWindowDialog(wnd);
			_Controller.OnPackagesUpdated();
		}

		public event EventHandler ConnectionTestStarting;
		/// <summary>
		/// Listeners get a chance to react before the test starts, and any failure, including an
		/// unsupported method, is reported through the message dialog.
		/// </summary>
		private void ConnectionTest_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				ConnectionTestStarting?.Invoke(sender, e);
				_Controller.TestDebugConnection();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		/// <summary>
		/// Acts only on device rows that expose an instance ID. It copies the ID, then reruns the
		/// scan with the diagnostic flag set.
		/// </summary>
		private void CopyInstanceID_Click(object sender, RoutedEventArgs e)
		{
			if (((sender as FrameworkElement)?.DataContext as Controller.DeviceItem) is Controller.DeviceItem devItem && devItem.InstanceID is string id)
			{
				ClipboardHelper.SetText(IntPtr.Zero, id);
				_Controller.DebugDuplicateDeviceElimination();
				MessageDialogs.ShowInfo("Device ID copied to clipboard. Check VisualKernel diagnostics console for details on duplicate instance elimination.");
			}
		}

		/// <summary>
		/// The buttons sit inside a device row, so their DataContext is the DeviceItem to act on.
		/// </summary>
		private void CommitTag_Click(object sender, RoutedEventArgs e)
		{
			((sender as FrameworkElement)?.DataContext as Controller.DeviceItem)?.CommitTagEdit();
		}

		private void CancelTag_Click(object sender, RoutedEventArgs e)
		{
			((sender as FrameworkElement)?.DataContext as Controller.DeviceItem)?.RollbackTagEdit();
		}

		private void EditTag_Click(object sender, RoutedEventArgs e)
		{
			((sender as FrameworkElement)?.DataContext as Controller.DeviceItem)?.StartEdit();
		}

		/// <summary>
		/// Moves focus into the tag box as soon as it becomes visible, so editing can start right
		/// away.
		/// </summary>
		private void TagEditBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if ((e.NewValue is bool r) && r)
				(sender as TextBox)?.Focus();
		}

		/// <summary>
		/// Enter commits the tag and is marked handled so no other control acts on the same key
		/// press.
		/// </summary>
		private void TagEditBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Return)
			{
				e.Handled = true;
				((sender as FrameworkElement)?.DataContext as Controller.DeviceItem)?.CommitTagEdit();
			}
		}
	}
}
