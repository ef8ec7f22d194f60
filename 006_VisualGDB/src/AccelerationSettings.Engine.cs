using System;
using System.Collections.Generic;
using System.IO;
using VirtualMachineController.Interfaces;

/// <summary>
/// The QEMU engine as the global VM settings window and the VM lists see it: its tool folder,
/// the questions to settle before machines can run, and making, finding and starting machines.
/// </summary>
public partial class AccelerationSettings
{
	public string InternalName => QemuVirtualMachineProvider.ProductName;

	public string UserFriendlyName => PackageDownloader.QemuInstaller.Instance.PlatformName;

	public string MainExecutableName => PackageDownloader.QemuInstaller.Instance.MainExecutable;

	public string VMFileFilter => UserFriendlyName + " virtual machines|*" + QemuVirtualMachineProvider.VmFileExtension;

	/// <summary>The packaged QEMU can always be downloaded.</summary>
	public bool CanAutoInstall => true;

	public void Install()
	{
		PackageDownloader.QemuInstaller.Instance.Install(null);
	}

	/// <summary>
	/// The folder chosen for QEMU is kept by the installer; an empty value goes back to the
	/// packaged copy.
	/// </summary>
	string IVirtualMachineEngine.ToolDirectory
	{
		get => ToolDirectory;
		set => PackageDownloader.QemuInstaller.Instance.CustomDirectory = value;
	}

	/// <summary>
	/// A missing QEMU blocks every machine; missing hardware acceleration only makes them slow,
	/// so it is offered but does not block.
	/// </summary>
	public IVirtualMachineConfigPrompt[] Prompts
	{
		get
		{
			var prompts = new List<IVirtualMachineConfigPrompt>();
			if (ToolDirectory == null)
				prompts.Add(new Prompt(true, UserFriendlyName + " is not installed", new EngineAction("Install " + UserFriendlyName, Install)));
			if (!IsAccelerationAvailable)
				prompts.Add(new Prompt(false, "No hardware acceleration is available: virtual machines will run slowly", new EngineAction("Install Intel HAXM", () => _Provider.Configure(AuxiliaryPackageKind.IntelHaxm))));
			return prompts.ToArray();
		}
	}

	/// <summary>
	/// Makes a machine through the new-VM window; the result names the machine, the emulator
	/// and the machine's settings file.
	/// </summary>
	public ShellLinkInfo CreateNewVM(IProjectOptions host)
	{
		var vm = _Provider.CreateVm();
		return new ShellLinkInfo { Description = vm.Name, Target = PackageDownloader.QemuInstaller.Instance.GetToolPath(AppDirectories.ArduinoToolIds.LocateOnly), Arguments = vm.ConfigPath };
	}

	/// <summary>Starts the known machine named by the BSP settings.</summary>
	public void BeginDebuggingVM(IBspSettings host)
	{
		var known = _Provider.FindKnownVm(host.Name) ?? throw new Exception("Unknown VM: " + host.Name);
		var vm = known.Open() as IQemuSnapshotManager ?? throw new Exception("Not a " + UserFriendlyName + " VM: " + host.Name);
		vm.Start();
	}

	/// <summary>A machine given by its settings file, which must exist; it is not registered.</summary>
	public IKnownVirtualMachine GetVMFromExplicitPath(string path)
	{
		return new RegisteredVm(_Provider, ResolveVmFile(path, true));
	}

	class Prompt : IVirtualMachineConfigPrompt
	{
		public Prompt(bool isBlocking, string text, params IVirtualMachineConfigAction[] actions)
		{
			IsBlocking = isBlocking;
			Text = text;
			Actions = actions;
		}

		public bool IsBlocking { get; }
		public string Text { get; }
		public IVirtualMachineConfigAction[] Actions { get; }
	}

	class EngineAction : IVirtualMachineConfigAction
	{
		readonly Action _Run;

		public EngineAction(string text, Action run)
		{
			Text = text;
			_Run = run;
		}

		public string Text { get; }

		public void Run(IVirtualBoxHelp host) => _Run();
	}
}
