/*
 * Contracts for a virtual machine engine. The engine lists known machines and configuration
 * prompts, can install itself, creates a VM, starts debugging one, and resolves one from an
 * explicit path. Each known machine can be opened into a session, and its tool and base VM
 * directories can be set.
 */
namespace VirtualMachineController.Interfaces
{
	public enum VirtualMachineState
	{
		Stopped,
		Starting,
		Running,
		Failed,
		Paused,
	}

	public interface IKnownVirtualMachine
	{
		string DisplayName { get; }
		string Name { get; }
		string LocationHint { get; }
		string ContextFileDirectory { get;}

		IDisposableSession Open();

		IVirtualMachineFileOpener Observer { get; }
	}

	public interface IVirtualMachineConfigAction
	{
		string Text { get; }
		void Run(IVirtualBoxHelp host);
	}

	/// <summary>
	/// A prompt pairs its Text with the actions offered for it, and each action's Run receives the
	/// host helper.
	/// </summary>
	public interface IVirtualMachineConfigPrompt
	{
		bool IsBlocking { get; }
		string Text { get; }
		IVirtualMachineConfigAction[] Actions { get; }
	}

	public interface IVirtualMachineEngine
	{
		string InternalName { get; }
		string UserFriendlyName { get; }
		IVirtualMachineConfigPrompt[] Prompts { get; }
		IKnownVirtualMachine[] KnownVMs { get; }
		string ToolDirectory { get; set; }
		string BaseVMDirectory { get; set; }
		string MainExecutableName { get; }
		bool CanAutoInstall { get; }
		void Install();
		string VMFileFilter { get; }
		ShellLinkInfo CreateNewVM(IProjectOptions host);
		void BeginDebuggingVM(IBspSettings host);
		IKnownVirtualMachine GetVMFromExplicitPath(string path);
	}
}
