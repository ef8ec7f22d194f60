using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using VirtualMachineController.Interfaces;

/// <summary>
/// The QEMU virtual machines known on this computer and the hardware acceleration QEMU can use.
/// The machines are kept as the paths of their settings files in the registry, under the
/// product's settings key; the folder new machines go to is kept there as well. Acceleration is
/// the Windows Hypervisor Platform when Windows provides it, else the Intel HAXM driver.
/// </summary>
public partial class AccelerationSettings : IVirtualMachineEngine
{
	const string VmListKeyName = @"QEMU\VirtualMachines";
	const string BaseDirectoryValueName = "VMDirectory";
	const string HaxmServiceName = "intelhaxm";

	readonly QemuVirtualMachineProvider _Provider;
	readonly RegistryKey _SettingsKey;
	readonly string _ProductName;

	public AccelerationSettings(QemuVirtualMachineProvider provider, RegistryKey settingsKey, string productName)
	{
		_Provider = provider;
		_SettingsKey = settingsKey;
		_ProductName = productName;
	}

	RegistryKey OpenListKey(bool writable)
	{
		if (_SettingsKey == null)
			return null;
		return writable ? _SettingsKey.CreateSubKey(VmListKeyName) : _SettingsKey.OpenSubKey(VmListKeyName, false);
	}

	/// <summary>The folder new machines are created in; a folder named after the product in the user's documents unless one was chosen.</summary>
	public string BaseVMDirectory
	{
		get
		{
			using (var key = OpenListKey(false))
			{
				if (key?.GetValue(BaseDirectoryValueName) is string dir && dir != "")
					return dir;
			}
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), _ProductName + " VMs");
		}
		set
		{
			using (var key = OpenListKey(true))
			{
				if (key == null)
					return;
				if (string.IsNullOrEmpty(value))
					key.DeleteValue(BaseDirectoryValueName, false);
				else
					key.SetValue(BaseDirectoryValueName, value);
			}
		}
	}

	string[] GetRegisteredPaths()
	{
		using (var key = OpenListKey(false))
		{
			if (key == null)
				return new string[0];
			return key.GetValueNames()
				.Where(n => n != BaseDirectoryValueName)
				.Select(n => key.GetValue(n) as string)
				.Where(p => !string.IsNullOrEmpty(p))
				.ToArray();
		}
	}

	/// <summary>The registered machines whose settings files still exist.</summary>
	public IKnownVirtualMachine[] KnownVMs
	{
		get
		{
			return GetRegisteredPaths()
				.Where(File.Exists)
				.Select(p => (IKnownVirtualMachine)new RegisteredVm(_Provider, p))
				.ToArray();
		}
	}

	/// <summary>Registers the machine whose settings are in <paramref name="vmFile"/> and returns its full path.</summary>
	public string ImportVm(string vmFile)
	{
		string path = ResolveVmFile(vmFile, true);
		using (var key = OpenListKey(true))
			key?.SetValue(Path.GetFileNameWithoutExtension(path), path);
		return path;
	}

	/// <summary>Forgets the machine; its files stay where they are.</summary>
	public void RemoveVm(string vmFile)
	{
		string path = ResolveVmFile(vmFile, false);
		using (var key = OpenListKey(true))
		{
			if (key == null)
				return;
			foreach (var name in key.GetValueNames())
				if (name != BaseDirectoryValueName && key.GetValue(name) is string registered && string.Equals(Path.GetFullPath(registered), path, StringComparison.InvariantCultureIgnoreCase))
					key.DeleteValue(name, false);
		}
	}

	/// <summary>The folder QEMU is installed in; null when QEMU is not installed.</summary>
	public string ToolDirectory
	{
		get
		{
			try
			{
				string tool = PackageDownloader.QemuInstaller.Instance.GetToolPath(AppDirectories.ArduinoToolIds.LocateOnly);
				if (string.IsNullOrEmpty(tool))
					return null;
				return File.Exists(tool) ? Path.GetDirectoryName(tool) : (Directory.Exists(tool) ? tool : null);
			}
			catch
			{
				return null;
			}
		}
	}

	/// <summary>The full path of a machine's settings file, with environment variables expanded; with <paramref name="mustExist"/> a missing file throws.</summary>
	public static string ResolveVmFile(string vmFile, bool mustExist)
	{
		if (string.IsNullOrEmpty(vmFile))
			throw new ArgumentException("No virtual machine file specified");
		string path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(vmFile));
		if (mustExist && !File.Exists(path))
			throw new FileNotFoundException("Virtual machine file not found: " + path, path);
		return path;
	}

	/// <summary>True when Windows provides the Hypervisor Platform API that QEMU's WHPX accelerator uses.</summary>
	public static bool IsWhpxSupported => File.Exists(Path.Combine(Environment.SystemDirectory, "WinHvPlatform.dll"));

	static ServiceControllerStatus? GetHaxmStatus()
	{
		try
		{
			using (var service = new ServiceController(HaxmServiceName))
				return service.Status;
		}
		catch (InvalidOperationException)
		{
			return null;
		}
	}

	/// <summary>True when the Intel HAXM driver is installed.</summary>
	public static bool IsHaxmInstalled => GetHaxmStatus() != null;

	/// <summary>True when an accelerator QEMU can use is present.</summary>
	public static bool IsAccelerationAvailable => IsWhpxSupported || IsHaxmInstalled;

	/// <summary>True when the HAXM driver is running, so machines start accelerated right away.</summary>
	public static bool HasEnabledAcceleration => GetHaxmStatus() == ServiceControllerStatus.Running;

	class RegisteredVm : IKnownVirtualMachine
	{
		readonly QemuVirtualMachineProvider _Provider;
		readonly string _Path;

		public RegisteredVm(QemuVirtualMachineProvider provider, string path)
		{
			_Provider = provider;
			_Path = path;
		}

		public string Name => Path.GetFileNameWithoutExtension(_Path);
		public string DisplayName => Name;
		public string LocationHint => _Path;
		public string ContextFileDirectory => Path.GetDirectoryName(_Path);

		public IDisposableSession Open() => (IDisposableSession)_Provider.OpenSession(_Path);

		public IVirtualMachineFileOpener Observer => _Provider.OpenSession(_Path);

		public override string ToString() => Name;
	}
}
