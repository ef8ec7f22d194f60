/*
 * Drives a WPF dialog that creates a new QEMU virtual machine or edits an existing one, returning
 * the final settings and the .qvm file path. The window builds a ControllerImpl from its
 * Parameters, and the XAML controls and click handlers work on that controller's properties and
 * collections. In new-VM mode, leaving the first tab or pressing OK runs
 * PropagateInitialVMSettings, which turns the wizard fields into special entries in the disk list.
 * On OK, Complete validates the input, fills a QemuVMSettings through FillSettings, creates any
 * pending disk images and hands back a Result.
 */
using Microsoft.Win32;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF.FilesAndLists;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using VisualGDB.Backend.Qemu;
using VisualGDB.Common_GUI;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.WPF;

namespace VisualGDB.WPF.Qemu
{
	/// <summary>
	/// Interaction logic for QemuVMSettingsWindow.xaml
	/// </summary>
	partial class QemuVMSettingsWindow : Window
	{
		/// <summary>
		/// View model for the whole dialog; every settable property raises change notifications so
		/// the XAML bindings refresh.
		/// </summary>
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			/// <summary>
			/// Edit mode requires both ExistingVMSettings and ExistingVMFile; if either is null the
			/// controller falls back to new-VM defaults.
			/// </summary>
			public ControllerImpl(Parameters parameters)
			{
				_VMManager = parameters.VMManager;
				// Seeded before StoredCPUCount is applied, so Explicit mode starts from the host's
				// processor count unless the stored count overrides it.
				CPUCount = HostCPUCount;

				// Default forwarding rules are added first; edit mode replaces them only when the
				// stored device has a user-mode backend.
				foreach (var rule in QemuVirtualMachineProvider.GetDefaultPortForwardingRules())
					PortForwardingRules.Add(new PortForwardingRule(rule));

				IsRunning = parameters.IsRunning;

				if (parameters.ExistingVMSettings == null || parameters.ExistingVMFile == null)
				{
					StoredCPUCount = 0;
					// The default arrives as a size string such as "2G" and is split into RAMSize
					// and RAMUnit by the StoredRAMSize setter.
					StoredRAMSize = HostHelpers.AppServices.AppSettings.Qemu.DefaultRAMSize;
					InitialDiskSize = HostHelpers.AppServices.AppSettings.Qemu.DefaultImageSize;
					IsNewVM = true;
					Title = "New QEMU Virtual Machine";
					Acceleration = AccelerationEnum.Auto;
					VideoDriver = KnownVideoDrivers.First();

					var baseDirectory = _VMManager.VmRegistry.BaseVMDirectory;

					// Tries LinuxVM1, LinuxVM2, … and takes the first name whose folder under the
					// base VM directory does not exist; if all 999 exist, VMName stays unset.
					for (int i = 1; i < 1000; i++)
					{
						var proposedVMName = $"LinuxVM{i}";
						if (!System.IO.Directory.Exists(PathUtils.Combine(baseDirectory, proposedVMName)))
						{
							// Going through the VMName setter also derives VMDirectory, because
							// the directory has not been edited yet.
							VMName = proposedVMName;
							break;
						}
					}

					// Index 1 is the "E1000 (extended)" entry, the default for new machines.
					SelectedNetworkDevice = NetworkDevices[1];
				}
				else
				{
					IsNewVM = false;
					// VMName is set before VMDirectory: the name setter derives a directory first,
					// then the explicit VMDirectory assignment overwrites it and marks it as
					// edited.
					VMName = System.IO.Path.GetFileNameWithoutExtension(parameters.ExistingVMFile);
					VMDirectory = System.IO.Path.GetDirectoryName(parameters.ExistingVMFile);
					Title = "Edit QEMU Virtual Machine";
					ExistingVMFile = parameters.ExistingVMFile;
					_ExistingSettings = parameters.ExistingVMSettings;
					// Extra options are shown one per line; FillSettings splits them back on '\n'
					// and trims '\r'.
					ExtraArguments = string.Join("\r\n", _ExistingSettings.ExtraOptions ?? new string[0]);
					StoredCPUCount = _ExistingSettings.CPUCount;
					StoredRAMSize = _ExistingSettings.RAMSize;

					// Absent or unparsable acceleration values fall back to Auto.
					Acceleration = EnumConverter<AccelerationEnum>.Default.ParseOrNull(_ExistingSettings.Acceleration) ?? AccelerationEnum.Auto;
					// A driver ID not in the known list is kept as a new entry whose display name
					// equals the ID, so it survives a save unchanged.
					VideoDriver = KnownVideoDrivers.FirstOrDefault(d => d.ID == _ExistingSettings.VideoDriver) ?? new KnownVideoDriver(_ExistingSettings.VideoDriver);

					foreach (var disk in _ExistingSettings.Disks.EnsureNotNull())
						StorageDevices.Add(new StorageDevice(disk));

					var pnd = _ExistingSettings.PrimaryNetworkDevice;
					if (pnd != null && !string.IsNullOrEmpty(pnd.Driver))
					{
						SelectedNetworkDevice = NetworkDevices.FirstOrDefault(d => d.Driver == pnd.Driver);
						if (SelectedNetworkDevice == null)
						{
							// Falls back to the "other:" entry; because that entry is custom, its
							// setter does not overwrite CustomNetworkDevice, which the next line
							// fills with the stored driver.
							SelectedNetworkDevice = NetworkDevices.Last();
							CustomNetworkDevice = pnd.Driver;
						}

						if (!string.IsNullOrEmpty(pnd.InterfaceName))
							NetworkInterfaceName = pnd.InterfaceName;
						var umb = pnd.Backend as QemuVMSettings.NetworkBackend.UserMode;
						if (umb != null)
						{
							PortForwardingRules.Clear();
							foreach (var pf in umb.PortForwardingRules.EnsureNotNull())
								PortForwardingRules.Add(new PortForwardingRule(pf));
						}

						// Backend options are flattened into one comma-separated string, the
						// format FillSettings splits again.
						var xArgs = pnd?.Backend?.ExtraOptions;
						if (xArgs != null)
							AdditionalNetworkOptions = string.Join(",", xArgs.ArraySelect(o => o.ToString()));
					}
					else
						SelectedNetworkDevice = NetworkDevices[0];
				}
			}

			/// <summary>
			/// The first entry has a null ID, which FillSettings stores as a null VideoDriver.
			/// </summary>
			public KnownVideoDriver[] KnownVideoDrivers { get; } = new[]
			{
				new KnownVideoDriver(null, "(default)"),
				new KnownVideoDriver("std"),
				new KnownVideoDriver("vmware"),
				new KnownVideoDriver("virtio"),
			};

			/// <summary>
			/// Pairs a video driver ID with the text shown in the combo box; without a friendly
			/// name the ID is displayed.
			/// </summary>
			public class KnownVideoDriver
			{
				public KnownVideoDriver(string id, string userFriendlyName = null)
				{
					ID = id;
					UserFriendlyName = userFriendlyName ?? id;
				}

				public string ID { get; }
				public string UserFriendlyName { get; }
				public override string ToString() => UserFriendlyName;
			}

			private bool _CreateInitialDisk = true;
			private readonly QemuVirtualMachineProvider _VMManager;
			private bool _HasOSDisc = true;
			private bool _StartAfterCreating = true;
			private readonly QemuVMSettings _ExistingSettings;

			/// <summary>
			/// StoredCPUCount maps these modes to stored counts: Auto is 0, One is 1, Explicit uses
			/// CPUCount.
			/// </summary>
			public enum CPUModeEnum
			{
				One,
				Auto,
				Explicit,
			}

			/// <summary>
			/// StoredRAMSize uses the first letter of each name as the size suffix, so the names
			/// must begin with distinct letters.
			/// </summary>
			public enum RAMUnitEnum
			{
				MB,
				GB,
				KB,
			}

			/// <summary>
			/// Marks the disks that PropagateInitialVMSettings manages; at most one list entry of
			/// each special type is kept.
			/// </summary>
			public enum SpecialDeviceType
			{
				None,
				InitialHDD,
				OSInstallerISO,
			}

			/// <summary>
			/// Lower-case names let these values be parsed from and written back as the protocol
			/// strings in the stored rules.
			/// </summary>
			public enum NetworkForwardingProtocol
			{
				tcp,
				udp,
			}

			private CPUModeEnum _CPUMode;
			private int _CPUCount;
			private RAMUnitEnum _RAMUnit;
			private int _RAMSize;
			private bool _VMDirectoryEdited;
			private string _VMDirectory;
			private string _VMName;
			private AccelerationEnum _Acceleration;
			private KnownVideoDriver _VideoDriver;
			private int _InitialDiskSize;
			private string _OSDiscPath;
			private string _ExtraArguments;

			public bool IsRunning { get; }

			public ObservableCollection<StorageDevice> StorageDevices { get; } = new ObservableCollection<StorageDevice>();

			/// <summary>
			/// Editable row of the disk list that wraps a stored VirtualDisk and turns back into
			/// one through Settings.
			/// </summary>
			public class StorageDevice : NotifyPropertyChangedImpl
			{
				private QemuVMSettings.VirtualDisk _OriginalDev;
				public readonly SpecialDeviceType SpecialType;
				/// <summary>
				/// Non-null only for images that do not exist yet; Complete passes every such
				/// request to CreateVirtualDisks.
				/// </summary>
				public QemuVirtualMachineProvider.DiskImageSpec NewDiskRequest;

				public StorageDevice(QemuVMSettings.VirtualDisk disk, SpecialDeviceType type = SpecialDeviceType.None, QemuVirtualMachineProvider.DiskImageSpec newDiskRequest = null)
				{
					_OriginalDev = disk;
					SpecialType = type;
					ImagePath = disk.ImageFile;
					ReadOnly = disk.ReadOnly;
					SupportTrim = disk.SupportTrim;
					ExtraOptions = string.Join(",", disk.ExtraOptions.EnsureNotNull().ArraySelect(o => o.ToString()));
					HasExtraOptions = ExtraOptions != "";
					NewDiskRequest = newDiskRequest;
					Interface = disk.Interface;
					// The property setters above mark the device as edited, so the flag is cleared
					// once construction is done.
					IsEdited = false;
				}

				public bool IsEdited { get; set; }

				/// <summary>
				/// Any property change other than IsEdited marks the device as edited, which stops
				/// PropagateInitialVMSettings from overwriting user changes.
				/// </summary>
				protected override void OnPropertyChanged(string name)
				{
					base.OnPropertyChanged(name);
					if (name != nameof(IsEdited))
						IsEdited = true;
				}

				string _ExtraOptions;
				public string ExtraOptions { get => _ExtraOptions; set { _ExtraOptions = value; OnPropertyChanged(nameof(ExtraOptions)); } }

				bool _HasExtraOptions;
				public bool HasExtraOptions { get => _HasExtraOptions; set { _HasExtraOptions = value; OnPropertyChanged(nameof(HasExtraOptions)); } }

				public readonly static Format[] KnownFormats = new[]
				{
					new Format("QEMU Disk Images", ".qcow2", StorageDeviceType.HDD),
					new Format("QEMU Disk Images (legacy)", ".qcow", StorageDeviceType.HDD),
					new Format("Hyper-V Disk Images", ".vhdx", StorageDeviceType.HDD),
					new Format("VirtualBox Disk Images", ".vdi", StorageDeviceType.HDD),
					new Format("VMWare Disk Images", ".vmdk", StorageDeviceType.HDD),
					new Format("ISO Disc Images", ".iso", StorageDeviceType.Optical),
				};

				/// <summary>
				/// FirstOrDefault on a struct array yields a default Format, whose Type is the
				/// first enum value, Unknown; so "disk.raw" reports Unknown and "a.ISO" reports
				/// Optical.
				/// </summary>
				public StorageDeviceType Type => KnownFormats.FirstOrDefault(f => f.IsMatch(ImagePath)).Type;

				public struct Format
				{
					public readonly string Name, Extension;
					public readonly StorageDeviceType Type;

					public Format(string name, string extension, StorageDeviceType type)
					{
						Name = name;
						Extension = extension;
						Type = type;
					}

					public string Filter => $"{Name}|*{Extension}";

					/// <summary>
					/// Extension matching ignores case; a null path never matches.
					/// </summary>
					public bool IsMatch(string path) => path?.EndsWith(Extension, StringComparison.InvariantCultureIgnoreCase) ?? false;

					/// <summary>
					/// One format gives just its own filter, e.g. "ISO Disc Images|*.iso"; several
					/// give a combined "All supported formats|*.qcow2;*.qcow;…" entry followed by
					/// each format's own filter.
					/// </summary>
					public static string MakeFilter(IEnumerable<Format> formats)
					{
						var list = formats.ArraySelect(f => "*" + f.Extension);
						if (list.Length == 1)
							return $"{formats.First().Filter}";

						return $"All supported formats|{ string.Join(";", list)}|" + string.Join("|", formats.ArraySelect(f => f.Filter));
					}
				}

				bool _ReadOnly;
				public bool ReadOnly
				{
					get => _ReadOnly;
					set { _ReadOnly = value; OnPropertyChanged(nameof(ReadOnly)); }
				}

				bool _SupportTrim;
				public bool SupportTrim
				{
					get => _SupportTrim;
					set { _SupportTrim = value; OnPropertyChanged(nameof(SupportTrim)); }
				}

				string _ImagePath;
				public string ImagePath
				{
					get => _ImagePath;
					set
					{
						_ImagePath = value;
						OnPropertyChanged(nameof(ImagePath));
						// Type is derived from the path's extension, so its binding is notified
						// too.
						OnPropertyChanged(nameof(Type));
					}
				}

				public enum StorageDeviceType
				{
					Unknown,
					Optical,
					HDD,
				}

				public string[] Interfaces { get; } = new[] { "virtio", "ide", "scsi", "sd", "none" };

				string _Interface;
				public string Interface
				{
					get => _Interface;
					set { _Interface = value; OnPropertyChanged(nameof(Interface)); }
				}

				/// <summary>
				/// Mutates and returns the original VirtualDisk when one was supplied, so fields
				/// this getter does not set keep their stored values.
				/// </summary>
				public QemuVMSettings.VirtualDisk Settings
				{
					get
					{
						var result = _OriginalDev ?? new QemuVMSettings.VirtualDisk();
						result.ImageFile = ImagePath;
						result.Interface = Interface;
						// For optical images the read-only and trim flags keep whatever the
						// original disk held.
						if (Type != StorageDeviceType.Optical)
						{
							result.ReadOnly = ReadOnly;
							result.SupportTrim = SupportTrim;
						}
						// Flags are rebuilt from scratch: only an ISO tagged OSInstallerISO or an
						// HDD tagged InitialHDD gets a flag.
						result.Flags = QemuVMSettings.VirtualDiskFlags.None;
						if ((Type == StorageDeviceType.Optical) && (SpecialType == SpecialDeviceType.OSInstallerISO))
							result.Flags |= QemuVMSettings.VirtualDiskFlags.IsOSInstallationMedia;
						if ((Type == StorageDeviceType.HDD) && (SpecialType == SpecialDeviceType.InitialHDD))
							result.Flags |= QemuVMSettings.VirtualDiskFlags.IsPrimaryDisk;

						if (string.IsNullOrEmpty(ExtraOptions) && HasExtraOptions)
							result.ExtraOptions = null;
						else
							result.ExtraOptions = ExtraOptions.Split(',').Where(o => !string.IsNullOrEmpty(o)).ArraySelect(QemuVMSettings.KeyValue.Parse);
						return result;
					}
				}
			}

			public CPUModeEnum CPUMode { get => _CPUMode; set { _CPUMode = value; OnPropertyChanged(nameof(CPUMode)); } }
			/// <summary>
			/// Translates between the CPU mode controls and the stored count, e.g. 0 selects Auto,
			/// 1 selects One, 4 selects Explicit with CPUCount 4.
			/// </summary>
			int StoredCPUCount
			{
				get
				{
					switch (CPUMode)
					{
						case CPUModeEnum.Auto:
							return 0;
						case CPUModeEnum.One:
							return 1;
						default:
							return CPUCount;
					}
				}

				set
				{
					switch (value)
					{
						case 0:
							CPUMode = CPUModeEnum.Auto;
							break;
						case 1:
							CPUMode = CPUModeEnum.One;
							break;
						default:
							CPUMode = CPUModeEnum.Explicit;
							CPUCount = value;
							break;
					}
				}
			}

			public int HostCPUCount => Environment.ProcessorCount;
			public int CPUCount { get => _CPUCount; set { _CPUCount = value; OnPropertyChanged(nameof(CPUCount)); } }
			public RAMUnitEnum RAMUnit { get => _RAMUnit; set { _RAMUnit = value; OnPropertyChanged(nameof(RAMUnit)); } }
			public int RAMSize { get => _RAMSize; set { _RAMSize = value; OnPropertyChanged(nameof(RAMSize)); } }

			/// <summary>
			/// Encodes RAM as number plus unit letter: 512 with MB gives "512M"; the setter reads
			/// "2G" as GB and 2.
			/// </summary>
			string StoredRAMSize
			{
				get
				{
					return RAMSize.ToString() + RAMUnit.ToString()[0];
				}
				set
				{
					try
					{
						// Input is lower-cased so "2G" and "2g" both match; a missing suffix or a
						// non-numeric prefix leaves RAMSize and RAMUnit unchanged.
						value = value?.ToLower() ?? "";
						if (value.EndsWith("g"))
						{
							RAMUnit = RAMUnitEnum.GB;
							RAMSize = int.Parse(value.Substring(0, value.Length - 1));
						}
						else if (value.EndsWith("m"))
						{
							RAMUnit = RAMUnitEnum.MB;
							RAMSize = int.Parse(value.Substring(0, value.Length - 1));
						}
						else if (value.EndsWith("k"))
						{
							RAMUnit = RAMUnitEnum.KB;
							RAMSize = int.Parse(value.Substring(0, value.Length - 1));
						}
					}
					catch
					{
					}
				}
			}

			public string Title { get; }

			public bool IsNewVM { get; }
			public string ExistingVMFile { get; }
			/// <summary>
			/// Any assignment, including one from the VMName setter, marks the directory as
			/// user-edited.
			/// </summary>
			public string VMDirectory { get => _VMDirectory; set { _VMDirectory = value; _VMDirectoryEdited = true; OnPropertyChanged(nameof(VMDirectory)); } }
			public string VMName
			{
				get => _VMName;
				set
				{
					_VMName = value;
					OnPropertyChanged(nameof(VMName));
					// While the directory has not been chosen by hand, it follows the name under
					// the base VM directory.
					if (!_VMDirectoryEdited)
					{
						VMDirectory = PathUtils.Combine(_VMManager.VmRegistry.BaseVMDirectory, VMName);
						// Resets the flag that the VMDirectory setter just raised, so later name
						// changes keep updating the derived directory.
						_VMDirectoryEdited = false;
					}
				}
			}
			public AccelerationEnum Acceleration { get => _Acceleration; set { _Acceleration = value; OnPropertyChanged(nameof(Acceleration)); } }
			public KnownVideoDriver VideoDriver { get => _VideoDriver; set { _VideoDriver = value; OnPropertyChanged(nameof(VideoDriver)); } }
			public bool CreateInitialDisk { get => _CreateInitialDisk; set { _CreateInitialDisk = value; OnPropertyChanged(nameof(CreateInitialDisk)); } }
			public int InitialDiskSize { get => _InitialDiskSize; set { _InitialDiskSize = value; OnPropertyChanged(nameof(InitialDiskSize)); } }
			public bool HasOSDisc { get => _HasOSDisc; set { _HasOSDisc = value; OnPropertyChanged(nameof(HasOSDisc)); } }
			public bool StartAfterCreating { get => _StartAfterCreating; set { _StartAfterCreating = value; OnPropertyChanged(nameof(StartAfterCreating)); } }
			public string OSDiscPath { get => _OSDiscPath; set { _OSDiscPath = value; OnPropertyChanged(nameof(OSDiscPath)); } }
			public string AllImageFilters => StorageDevice.Format.MakeFilter(StorageDevice.KnownFormats);
			public string ExtraArguments { get => _ExtraArguments; set { _ExtraArguments = value; OnPropertyChanged(nameof(ExtraArguments)); } }
			/// <summary>
			/// Command line preview; ExtraOptions is cleared so only the options generated from the
			/// form are shown, and any failure shows the exception message in place of the text.
			/// </summary>
			public string ComputedArguments
			{
				get
				{
					try
					{
						var settings = new QemuVMSettings();
						FillSettings(settings);
						settings.ExtraOptions = null;
						return QemuVirtualMachineProvider.BuildCommandLine(settings, VMName, out _, QemuVirtualMachineProvider.LaunchOptions.SingleLine);
					}
					catch (Exception ex)
					{
						return ex.Message;
					}
				}
			}

			/// <summary>
			/// A network choice: IsValid false means no network device, a null Driver on a valid
			/// entry means the user types the driver name.
			/// </summary>
			public class KnownNetworkDevice
			{
				public bool IsValid { get; set; } = true;
				public KnownNetworkDevice(string iD, string text)
				{
					Driver = iD;
					Text = text;
				}

				public string Driver { get; }
				public string Text { get; }
				public bool IsCustom => IsValid && (Driver == null);
				public override string ToString() => Text;
			}

			public KnownNetworkDevice[] NetworkDevices { get; } = new[]
			{
				new KnownNetworkDevice("none", "None") { IsValid = false },
				new KnownNetworkDevice("e1000e", "E1000 (extended)"),
				new KnownNetworkDevice("e1000", "E1000 (classic)"),
				new KnownNetworkDevice(null, "other:"),
			};

			private KnownNetworkDevice _SelectedNetworkDevice;
			private string _CustomNetworkDevice;
			private string _NetworkInterfaceName = "net0";
			private string _AdditionalNetworkOptions;
			private PortForwardingRule _SelectedPortForwardingRule;

			public KnownNetworkDevice SelectedNetworkDevice
			{
				get => _SelectedNetworkDevice;
				// Picking a built-in entry copies its driver into the custom text box; picking the
				// custom entry leaves the typed text alone.
				set { _SelectedNetworkDevice = value; OnPropertyChanged(nameof(SelectedNetworkDevice)); if (value?.IsCustom == false && value.Driver != null) CustomNetworkDevice = value.Driver; }
			}
			public string CustomNetworkDevice
			{
				get => _CustomNetworkDevice;
				set { _CustomNetworkDevice = value; OnPropertyChanged(nameof(CustomNetworkDevice)); }
			}
			public string NetworkInterfaceName
			{
				get => _NetworkInterfaceName;
				set { _NetworkInterfaceName = value; OnPropertyChanged(nameof(NetworkInterfaceName)); }
			}

			public string AdditionalNetworkOptions
			{
				get => _AdditionalNetworkOptions;
				set { _AdditionalNetworkOptions = value; OnPropertyChanged(nameof(AdditionalNetworkOptions)); }
			}

			public ObservableCollection<PortForwardingRule> PortForwardingRules { get; } = new ObservableCollection<PortForwardingRule>();
			public PortForwardingRule SelectedPortForwardingRule
			{
				get => _SelectedPortForwardingRule;
				set { _SelectedPortForwardingRule = value; OnPropertyChanged(nameof(SelectedPortForwardingRule)); }
			}

			/// <summary>
			/// Editable row for one forwarded port, converting to and from the stored rule.
			/// </summary>
			public class PortForwardingRule : NotifyPropertyChangedImpl
			{
				private int _GuestPort;
				private string _HostPort;
				private NetworkForwardingProtocol _Protocol;
				private bool _IsEnabled = true;

				public PortForwardingRule(QemuVMSettings.PortForwardingRule pf)
				{
					HostPort = pf.HostPort;
					GuestPort = pf.GuestPort;
					// If the stored protocol yields no value, GetValueOrDefault gives tcp, the
					// first enum member.
					Protocol = EnumConverter<NetworkForwardingProtocol>.Parse(pf.Protocol).GetValueOrDefault();
					IsEnabled = pf.IsEnabled;
				}

				public PortForwardingRule(int guestPort, string hostPort, NetworkForwardingProtocol protocol)
				{
					GuestPort = guestPort;
					HostPort = hostPort;
					Protocol = protocol;
				}

				public int GuestPort { get => _GuestPort; set { _GuestPort = value; OnPropertyChanged(nameof(GuestPort)); } }
				public string HostPort { get => _HostPort; set { _HostPort = value; OnPropertyChanged(nameof(HostPort)); } }
				public bool IsEnabled { get => _IsEnabled; set { _IsEnabled = value; OnPropertyChanged(nameof(IsEnabled)); } }
				public NetworkForwardingProtocol Protocol { get => _Protocol; set { _Protocol = value; OnPropertyChanged(nameof(Protocol)); } }

				/// <summary>
				/// tcp is stored as a null protocol, the value the constructor reads back as tcp;
				/// udp is stored as "udp".
				/// </summary>
				public QemuVMSettings.PortForwardingRule BuildRule() => new QemuVMSettings.PortForwardingRule
				{
					GuestPort = GuestPort,
					HostPort = HostPort,
					Protocol = Protocol == NetworkForwardingProtocol.tcp ? null : Protocol.ToString(),
					IsEnabled = IsEnabled
				};
			}

			/// <summary>
			/// Content of the "New Disk Image" dialog; it proposes a file name that is free on disk
			/// and not already queued for creation.
			/// </summary>
			private class NewHDDController : NotifyPropertyChangedImpl, IOKCancelContent
			{
				public class ImageFormat
				{
					public ImageFormat(string iD, string userFriendlyName)
					{
						ID = iD;
						UserFriendlyName = userFriendlyName;
					}

					public string ID { get; }
					public string UserFriendlyName { get; }
					public override string ToString()
					{
						if (ID == null)
							return UserFriendlyName;
						return $"{ID} ({UserFriendlyName})";
					}
				}

				public ImageFormat[] KnownFormats { get; } = new ImageFormat[]
				{
					new ImageFormat("qcow2", "QEMU"),
					new ImageFormat("vmdk", "VMWare"),
					new ImageFormat("vhdx", "Hyper-V"),
					new ImageFormat(null, "Other"),
				};
				bool _FileNameSpecified;
				string _FileName;
				string _Directory;
				QemuVirtualMachineProvider _VMManager;
				ImageFormat _KnownFormat;
				string _VMName;
				/// <summary>
				/// Image paths of disks already queued in this dialog session; the set compares
				/// case-insensitively as built by CreateNewHDD.
				/// </summary>
				private readonly HashSet<string> _PendingImageFiles;
				int _Size = HostHelpers.AppServices.AppSettings.Qemu.DefaultImageSize;
				string _CustomFormat = "qcow2";

				public NewHDDController(string vmDir, string vmName, QemuVirtualMachineProvider mgr, HashSet<string> pendingImageFiles)
				{
					_PendingImageFiles = pendingImageFiles;
					_VMManager = mgr;
					// Directory is set last, so the name suggestion run by its setter has the VM
					// name and format available.
					KnownFormat = KnownFormats[0];
					_VMName = vmName;
					Directory = vmDir;
				}

				public string WindowTitle => "New Disk Image...";
				/// <summary>
				/// Typing a name stops further automatic suggestions.
				/// </summary>
				public string FileName { get => _FileName; set { _FileName = value; OnPropertyChanged(nameof(FileName)); _FileNameSpecified = true; } }
				public string Directory { get => _Directory; set { _Directory = value; OnPropertyChanged(nameof(Directory)); AutoSuggestFileName(); } }
				/// <summary>
				/// Tries vmName, vmName2, vmName3, … with the current format as extension, e.g.
				/// "LinuxVM1.qcow2" then "LinuxVM12.qcow2"; the first name free on disk and not
				/// pending is used.
				/// </summary>
				private void AutoSuggestFileName()
				{
					if (_FileNameSpecified)
						return;

					try
					{
						var suffix = "." + EffectiveFormat;
						for (int i = 1; i < 1000; i++)
						{
							var name = _VMName;

							if (i > 1)
								name += i.ToString();

							var file = System.IO.Path.Combine(Directory, name + suffix);

							if (!System.IO.File.Exists(file) && _PendingImageFiles?.Contains(file) != true)
							{
								FileName = name;
								// Assigning FileName marked it as user-specified; this restores
								// auto-suggestion for later format or directory changes.
								_FileNameSpecified = false;
								break;
							}
						}
					}
					catch
					{
					}
				}

				public int Size { get => _Size; set { _Size = value; OnPropertyChanged(nameof(Size)); } }
				public ImageFormat KnownFormat { get => _KnownFormat; set { _KnownFormat = value; OnPropertyChanged(nameof(KnownFormat)); AutoSuggestFileName(); } }
				public string CustomFormat { get => _CustomFormat; set { _CustomFormat = value; OnPropertyChanged(nameof(CustomFormat)); AutoSuggestFileName(); } }
				/// <summary>
				/// The "Other" format has a null ID, so the typed custom format is used instead.
				/// </summary>
				public string EffectiveFormat => KnownFormat?.ID ?? CustomFormat;
				public string FinalPath { get; private set; }

				/// <summary>
				/// A name without a dot gets the format as extension, e.g. "data" becomes
				/// "data.qcow2"; FinalPath is that name under Directory.
				/// </summary>
				public void Validate()
				{
					var name = FileName;
					if (!name.Contains("."))
						name = name + "." + EffectiveFormat;
					FinalPath = System.IO.Path.Combine(Directory, name);
				}
			}

			/// <summary>
			/// Throws with a user-facing message on invalid input; the OK handler shows it and
			/// keeps the window open.
			/// </summary>
			public Result Complete()
			{
				if (string.IsNullOrEmpty(VMDirectory))
					throw new Exception("Please specify the VM directory");
				if (string.IsNullOrEmpty(VMName))
					throw new Exception("Please specify the VM name");

				if (IsNewVM)
				{
					// A folder is rejected only if it already holds a .qvm file; an existing empty
					// or unrelated folder is accepted.
					if (System.IO.Directory.Exists(VMDirectory) && System.IO.Directory.GetFiles(VMDirectory, "*.qvm").Length != 0)
						throw new Exception($"The '{VMDirectory}' directory already contains a .qvm file");
					if (_VMManager.FindKnownVm(VMName) != null)
						throw new Exception($"The '{VMName}' VM already exists");
					if (CreateInitialDisk && InitialDiskSize < 1)
						throw new Exception("Please specify a valid initial disk size");

					if (HasOSDisc)
					{
						if (string.IsNullOrEmpty(OSDiscPath))
							throw new Exception("Please specify a valid OS installer disc image");
						if (!System.IO.File.Exists(OSDiscPath))
							throw new System.IO.FileNotFoundException("Missing " + OSDiscPath);
					}

					// Applies the wizard fields to the disk list before it is serialised, in case
					// the user pressed OK without leaving the first tab.
					PropagateInitialVMSettings();
				}

				var vmFile = ExistingVMFile ?? PathUtils.Combine(VMDirectory, VMName + ".qvm");
				// In edit mode the loaded settings object is updated in place, so fields
				// FillSettings does not touch keep their values.
				var settings = _ExistingSettings ?? new QemuVMSettings();
				FillSettings(settings);
				// Image files for newly requested disks are created only now, after every
				// validation check has passed.
				_VMManager.CreateVirtualDisks(StorageDevices.Select(dev => dev.NewDiskRequest).WhereNotNullArray());
				return new Result { FinalSettings = settings, VMFile = vmFile, StartAfterCreating = StartAfterCreating };
			}

			/// <summary>
			/// ComputedArguments has no change notification of its own, so it is refreshed when the
			/// command line tab is opened.
			/// </summary>
			public void OnCommandLinePageActivated()
			{
				OnPropertyChanged(nameof(ComputedArguments));
			}

			private void FillSettings(QemuVMSettings settings)
			{
				// None is stored as a null acceleration; other values are stored as their
				// lower-case names, e.g. "auto".
				settings.Acceleration = (Acceleration == AccelerationEnum.None) ? null : Acceleration.ToString().ToLower();
				settings.CPUCount = StoredCPUCount;
				settings.ExtraOptions = ExtraArguments?.Split('\n').ArraySelect(s => s.TrimEnd('\r'));
				settings.RAMSize = StoredRAMSize;
				settings.Disks = StorageDevices.ArraySelect(d => d.Settings);
				settings.VideoDriver = VideoDriver?.ID;

				var sel = SelectedNetworkDevice;
				// A network device is written only for a valid selection, and always with a
				// user-mode backend holding the rules and comma-separated options.
				if (sel?.IsValid == true)
					settings.PrimaryNetworkDevice = new QemuVMSettings.NetworkDevice
					{
						InterfaceName = NetworkInterfaceName,
						Driver = sel.IsCustom ? CustomNetworkDevice : sel.Driver,
						Backend = new QemuVMSettings.NetworkBackend.UserMode
						{
							PortForwardingRules = PortForwardingRules.ArraySelect(r => r.BuildRule()),
							ExtraOptions = string.IsNullOrEmpty(AdditionalNetworkOptions) ? null :
								AdditionalNetworkOptions.Split(',').ArraySelect(QemuVMSettings.KeyValue.Parse)
						}
					};
				else
					settings.PrimaryNetworkDevice = null;
			}

			/// <summary>
			/// Shows the new disk dialog and, on OK, adds a device carrying a creation request;
			/// nothing is created on disk until Complete.
			/// </summary>
			public void CreateNewHDD(System.Windows.Controls.ControlTemplate template)
			{
				// Collects the images already queued so the suggested name cannot collide with one
				// not yet on disk.
				var blockedFiles = StorageDevices.Select(d => d.NewDiskRequest?.ImagePath).WhereNotNull().ToHashSet(StringComparer.InvariantCultureIgnoreCase);
				var ctl = new NewHDDController(VMDirectory, VMName, _VMManager, blockedFiles);
				if (GenericOKCancelWindow.Run(ctl, template ?? throw new Exception("Failed to locate control template"), 800.0))
				{
					// Size is in gigabytes, e.g. 20 becomes "20g".
					var req = new QemuVirtualMachineProvider.DiskImageSpec(ctl.FinalPath, ctl.Size.ToString() + "g", ctl.EffectiveFormat);
					// The image path is stored in the same form that MapPath produces for text
					// boxes, and trim support is enabled for new disks.
					StorageDevices.Add(new StorageDevice(new QemuVMSettings.VirtualDisk { ImageFile = PathUtils.Combine(VMDirectory, ctl.FinalPath, false), SupportTrim = true }, newDiskRequest: req));
				}
			}

			/// <summary>
			/// The file dialog lists only the formats of the requested type, e.g. just .iso for
			/// Optical.
			/// </summary>
			public void AddExistingDisk(StorageDevice.StorageDeviceType type)
			{
				var dlg = new OpenFileDialog
				{
					Title = "Locate image file",
					Filter = StorageDevice.Format.MakeFilter(StorageDevice.KnownFormats.Where(f => f.Type == type))
				};

				if (dlg.ShowDialog() != true)
					return;

				StorageDevices.Add(new StorageDevice(new QemuVMSettings.VirtualDisk { ImageFile = PathUtils.Combine(VMDirectory, dlg.FileName, false), SupportTrim = true }));
			}

			/// <summary>
			/// Converts paths between the file selector and its text box relative to VMDirectory,
			/// in the direction given by the event.
			/// </summary>
			public void MapPath(MapPathEventArgs e)
			{
				if (e.Direction == PathMapDirection.BrowseToTextBox)
					e.Path = PathUtils.Combine(VMDirectory, e.Path, false);
				else
					e.Path = PathUtils.Combine(VMDirectory, e.Path);
			}

			/// <summary>
			/// Optical devices only leave the list; other images can also be deleted from disk.
			/// </summary>
			public void RemoveDisk(object disk)
			{
				if (disk is StorageDevice dev)
				{
					var file = System.IO.Path.GetFullPath(System.IO.Path.Combine(VMDirectory, dev.ImagePath));

					if (dev.Type == StorageDevice.StorageDeviceType.Optical)
					{
						if (MessageDialogs.AskYesNo($"Remove the virtual device with {file}?"))
							StorageDevices.Remove(dev);
					}
					else
					{
						// Button results: false removes the entry, true also deletes the file,
						// null (No or cancel) does nothing.
						var mbox = new AdvancedMessageBox($"Do you want to remove {file}?", "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Question, null,
						new AdvancedMessageBox.ButtonDescription { Name = "Yes", Result = false },
						new AdvancedMessageBox.ButtonDescription { Name = "Yes, and physically delete the file", Result = true },
						new AdvancedMessageBox.ButtonDescription { Name = "No", Result = null, IsCancel = true });
						mbox.ShowDialog();
						var res = mbox.PressedButtonResult;
						if (res is bool deleteFile)
						{
							if (deleteFile)
								System.IO.File.Delete(file);
							StorageDevices.Remove(dev);
						}
					}
				}
			}

			/// <summary>
			/// offset is -1 or +1 from the handlers; moves past either end are ignored, e.g. index
			/// 0 with -1 gives -1 and is rejected.
			/// </summary>
			public void MoveDisk(object disk, int offset)
			{
				if (disk is StorageDevice dev)
				{
					var index = StorageDevices.IndexOf(dev);
					var newIndex = index + offset;
					if (index != -1 && newIndex >= 0 && newIndex < StorageDevices.Count)
						StorageDevices.Move(index, newIndex);
				}
			}

			public void AddNewForwardedPort()
			{
				PortForwardingRules.Add(new PortForwardingRule(80, "8080", NetworkForwardingProtocol.tcp));
				SelectedPortForwardingRule = PortForwardingRules.Last();
			}

			public void RemovePortForwardingRule(PortForwardingRule rule) => PortForwardingRules.Remove(rule);

			/// <summary>
			/// Reuses the existing device of the given special type, or appends an empty one, so
			/// each special type appears at most once.
			/// </summary>
			StorageDevice CreateOrLocateStorageDevice(SpecialDeviceType type)
			{
				var existing = StorageDevices.FirstOrDefault(d => d.SpecialType == type);
				if (existing == null)
					StorageDevices.Add(existing = new StorageDevice(new QemuVMSettings.VirtualDisk(), type));
				return existing;
			}

			void RemoveSpecialStorageDevice(SpecialDeviceType type)
			{
				var existing = StorageDevices.FirstOrDefault(d => d.SpecialType == type);
				if (existing != null)
					StorageDevices.Remove(existing);
			}

			/// <summary>
			/// Runs when leaving the first tab in new-VM mode and from Complete; it refreshes the
			/// initial disk and installer ISO only while the user has not edited them.
			/// </summary>
			public void PropagateInitialVMSettings()
			{
				if (CreateInitialDisk)
				{
					var initialDisk = CreateOrLocateStorageDevice(SpecialDeviceType.InitialHDD);
					if (!initialDisk.IsEdited)
					{
						// The initial disk is named after the VM, e.g. "LinuxVM1.qcow2", with a
						// qcow2 creation request of InitialDiskSize gigabytes.
						initialDisk.ImagePath = VMName + ".qcow2";
						initialDisk.NewDiskRequest = new QemuVirtualMachineProvider.DiskImageSpec(PathUtils.Combine(VMDirectory, initialDisk.ImagePath), InitialDiskSize + "g", "qcow2");
						initialDisk.SupportTrim = true;
						// The setters above marked the disk as edited; clearing the flag keeps it
						// under automatic control for the next pass.
						initialDisk.IsEdited = false;
					}
				}
				else
					RemoveSpecialStorageDevice(SpecialDeviceType.InitialHDD);

				if (HasOSDisc)
				{
					try
					{
						// The installer entry is added only for an existing file; otherwise the
						// list is left as it is.
						if (!string.IsNullOrEmpty(OSDiscPath) && System.IO.File.Exists(OSDiscPath))
						{
							var osDisk = CreateOrLocateStorageDevice(SpecialDeviceType.OSInstallerISO);
							if (!osDisk.IsEdited)
							{
								osDisk.ImagePath = PathUtils.Combine(VMDirectory, OSDiscPath, false);
								osDisk.IsEdited = false;
								var index = StorageDevices.IndexOf(osDisk);
								// The installer disc is moved to the top of the device list.
								if (index != 0)
									StorageDevices.Move(index, 0);
							}
						}
					}
					catch
					{
					}
				}
				else
					RemoveSpecialStorageDevice(SpecialDeviceType.OSInstallerISO);
			}
		}

		/// <summary>
		/// A failed Complete shows the error and cancels the OK, so the window stays open with the
		/// user's input.
		/// </summary>
		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			try
			{
				_Result = Controller.Complete();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
				e.Cancel = true;
			}
		}

		Result _Result;

		public ControllerImpl Controller { get; }

		/// <summary>
		/// Throws OperationCanceledException when the dialog is not confirmed, so callers only ever
		/// get a completed Result.
		/// </summary>
		public static Result ShowForNewVM(QemuVirtualMachineProvider mgr)
		{
			var wnd = new QemuVMSettingsWindow(new Parameters { VMManager = mgr });
			if (HostHelpers.ShowWindowDialog(wnd) != true)
				throw new OperationCanceledException();
			return wnd._Result;
		}

		public static Result ShowForExistingVM(QemuVirtualMachineProvider mgr, QemuVMSettings settings, string configFileName, bool isRunning)
		{
			var wnd = new QemuVMSettingsWindow(new Parameters
			{
				VMManager = mgr,
				ExistingVMFile = configFileName,
				ExistingVMSettings = settings,
				IsRunning = isRunning
			});

			if (HostHelpers.ShowWindowDialog(wnd) != true)
				throw new OperationCanceledException();
			return wnd._Result;
		}

		public QemuVMSettingsWindow(Parameters parameters)
		{
			// The controller is created before InitializeComponent so it exists when the XAML
			// content is built.
			Controller = new ControllerImpl(parameters);
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
			CommonGUIPreferences.ManageWindowLocation(this, PreferenceKeys.WindowKeys.VMSettings, WindowLocationKeys.VMSettings);
		}

		/// <summary>
		/// The sender check filters out selection changes that reach this handler from controls
		/// other than a TabControl.
		/// </summary>
		private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				if (sender is TabControl tc)
				{
					// The last tab is the command line page, whose preview is recomputed on entry.
					if (tc.SelectedIndex == (tc.Items.Count - 1))
						Controller.OnCommandLinePageActivated();
					else
					{
						// Only leaving the first tab, and only for a new VM, turns the wizard
						// fields into disk entries.
						if (Controller.IsNewVM && e.RemovedItems.OfType<TabItem>().FirstOrDefault() == tc.Items[0])
							Controller.PropagateInitialVMSettings();
					}
				}
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		/// <summary>
		/// Leaving ExistingVMFile or ExistingVMSettings null opens the dialog in new-VM mode.
		/// </summary>
		public struct Parameters
		{
			public QemuVirtualMachineProvider VMManager;
			public string ExistingVMFile;
			public QemuVMSettings ExistingVMSettings;
			public bool IsRunning;
		}

		public struct Result
		{
			public QemuVMSettings FinalSettings;
			public string VMFile;
			public bool StartAfterCreating;
		}

		/// <summary>
		/// The dialog layout comes from the window resource "NewHDD"; if it is missing,
		/// CreateNewHDD throws and TryInvoke reports it.
		/// </summary>
		private void NewHDD_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(() => Controller.CreateNewHDD(Resources["NewHDD"] as ControlTemplate), false);
		}

		private void OpenHDD_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(() => Controller.AddExistingDisk(ControllerImpl.StorageDevice.StorageDeviceType.HDD), false);
		}

		private void OpenCD_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(() => Controller.AddExistingDisk(ControllerImpl.StorageDevice.StorageDeviceType.Optical), false);
		}

		private void FileSelector_MapPath(object sender, MapPathEventArgs e)
		{
			Controller.MapPath(e);
		}

		private void RemoveStorageDevice_Click(object sender, RoutedEventArgs e)
		{
			// The clicked button's DataContext is the StorageDevice of its row; anything else is
			// ignored by RemoveDisk.
			MessageDialogs.TryInvoke(() => Controller.RemoveDisk((sender as FrameworkElement)?.DataContext), false);
		}

		private void MoveStorageDeviceUp_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(() => Controller.MoveDisk((sender as FrameworkElement)?.DataContext, -1), false);
		}

		private void MoveStorageDeviceDown_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(() => Controller.MoveDisk((sender as FrameworkElement)?.DataContext, +1), false);
		}

		private void ForwardNewPort_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(Controller.AddNewForwardedPort, false);
		}

		private void ListView_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Delete inside a focused TextBox edits text instead of removing the selected rule.
			if (e.Key == Key.Delete && !(Keyboard.FocusedElement is TextBox))
			{
				var rule = Controller.SelectedPortForwardingRule;
				if (rule != null)
					MessageDialogs.TryInvoke(() => Controller.RemovePortForwardingRule(rule), false);
			}
		}

		private void DeletePortForwardingRule_Click(object sender, RoutedEventArgs e)
		{
			// Removes the rule bound to the clicked element's row.
			if (sender is FrameworkElement fe && fe.DataContext is ControllerImpl.PortForwardingRule rule)
				MessageDialogs.TryInvoke(() => Controller.RemovePortForwardingRule(rule), false);
		}
	}
}
