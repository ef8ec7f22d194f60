using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using VelmeNex.WPF.Basics;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	/// <summary>
	/// Moves a BSP reference of an embedded CMake project to another device of the same BSP: the
	/// window lists the BSP's devices, and the chosen one replaces the device in the project's
	/// embedded profile.
	/// </summary>
	partial class BSPRetargetWindow
	{
		public ControllerImpl Controller { get; }

		public BSPRetargetWindow(LoadedBSP bsp, string currentDeviceID)
		{
			Controller = new ControllerImpl(bsp, currentDeviceID);
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			readonly LoadedBSP.LoadedMCU[] _Devices;

			public ControllerImpl(LoadedBSP bsp, string currentDeviceID)
			{
				BSPName = bsp?.BSP?.PackageDescription ?? bsp?.BSP?.PackageID;
				_Devices = (bsp?.MCUs ?? new LoadedBSP.LoadedMCU[0]).Where(m => m?.ExpandedMCU?.ID != null).OrderBy(m => m.ExpandedMCU.ID, StringComparer.InvariantCultureIgnoreCase).ToArray();
				_SelectedDevice = _Devices.FirstOrDefault(m => StringComparer.InvariantCultureIgnoreCase.Equals(m.ExpandedMCU.ID, currentDeviceID));
			}

			public string BSPName { get; }

			string _Filter;
			/// <summary>Only devices whose ID contains this text (ignoring case) are listed.</summary>
			public string Filter
			{
				get => _Filter;
				set { _Filter = value; OnPropertyChanged(nameof(Filter)); OnPropertyChanged(nameof(FilteredDevices)); }
			}

			public IEnumerable<DeviceEntry> FilteredDevices => _Devices
				.Where(m => string.IsNullOrEmpty(_Filter) || m.ExpandedMCU.ID.IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) >= 0)
				.Select(m => new DeviceEntry(m))
				.ToArray();

			LoadedBSP.LoadedMCU _SelectedDevice;
			public DeviceEntry SelectedDevice
			{
				get => _SelectedDevice == null ? null : new DeviceEntry(_SelectedDevice);
				set { _SelectedDevice = value?.Device; OnPropertyChanged(nameof(SelectedDevice)); }
			}

			public LoadedBSP.LoadedMCU SelectedMCU => _SelectedDevice;
		}

		/// <summary>A row of the device list; rows of the same device are equal, so the selection survives filtering.</summary>
		public class DeviceEntry
		{
			public readonly LoadedBSP.LoadedMCU Device;
			public DeviceEntry(LoadedBSP.LoadedMCU device) { Device = device; }
			public string ID => Device.ExpandedMCU.ID;
			public override bool Equals(object obj) => obj is DeviceEntry other && ReferenceEquals(other.Device, Device);
			public override int GetHashCode() => Device.GetHashCode();
			public override string ToString() => ID;
		}

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			if (Controller.SelectedMCU == null)
			{
				MessageDialogs.ShowError("{0}", "Please select a device");
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Asks for the new device of the BSP that the target references and writes it into the
		/// project's embedded profile. Nothing changes when the user cancels or keeps the device.
		/// </summary>
		public static void Run(EmbeddedCMakeProject project, ProjectModel.BuildTarget target)
		{
			project.Model.UpdateEmbeddedProfile(target, (profile, mcu) =>
			{
				var bsp = mcu?.BSP ?? throw new Exception("Failed to load the BSP of " + target?.Info?.name);
				var wnd = new BSPRetargetWindow(bsp, mcu.ExpandedMCU?.ID ?? profile.McuID);
				if (HostHelpers.ShowWindowDialog(wnd) != true)
					return false;

				var newDevice = wnd.Controller.SelectedMCU;
				if (newDevice == null || StringComparer.InvariantCultureIgnoreCase.Equals(newDevice.ExpandedMCU.ID, profile.McuID))
					return false;

				profile.McuID = newDevice.ExpandedMCU.ID;
				profile.MCUDefinitionFile = EmbeddedProjectSubsystem.GetRelativeMcuDefinitionFile(newDevice);
				// The configuration values of the old device name its own options; the new device
				// starts from its defaults.
				profile.MCUProperties = null;
				return true;
			});
		}
	}
}
