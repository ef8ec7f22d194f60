/*
 * Manages QEMU virtual machines: it creates, imports, edits, deletes and launches them, and drives
 * snapshots and disk images. Settings are XML files registered in an AccelerationSettings
 * registry. The nested QemuVirtualMachine keeps its state in sibling files that share the config
 * path's base name: .run for the live run state, .log, .cmd for the launch script and .snap for
 * the snapshot list. A launch builds a QEMU command line, writes it into a batch script and starts
 * the script hidden through cmd.exe. Later operations reach the running instance over the TCP
 * monitor port recorded in the .run file. When the VM is offline, they run qemu-img on each
 * writable disk image instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VirtualMachineController.Interfaces;
using VisualGDB.Backend;
using VisualGDB.Backend.Qemu;
using VisualGDB.GUI.WPF;
using VisualGDB.WPF.Qemu;

/// <summary>
/// Provider-level entry point; per-VM work is delegated to the private QemuVirtualMachine class,
/// which holds a back reference to this instance for qemu-img access.
/// </summary>
public class QemuVirtualMachineProvider : IProjectOperations
{
    public const string VmFileExtension = ".qvm";
    public const string SshPortVariable = "SSHPort";
    public const string LiveMemoryPortVariable = "LiveMemoryPort";
    /// <summary>
    /// Guest-side UDP port forwarded to the host port allocated under LiveMemoryPortVariable by the
    /// default forwarding rules.
    /// </summary>
    public const int LiveMemoryGuestPort = 19788;
    public const string ProductName = "QEMU";
    /// <summary>
    /// Registry of known VMs and their base directory; every create, import and removal goes
    /// through it.
    /// </summary>
    public readonly AccelerationSettings VmRegistry;
    public const string QemuImgExecutable = "qemu-img.exe";

    /// <summary>
    /// Bit flags combined by StartInternal and read by BuildCommandLine; each set bit adds its own
    /// command-line option.
    /// </summary>
    [Flags]
    public enum LaunchOptions
    {
        None = 0,
        Gdb = 1,
        Monitor = 2,
        /// <summary>
        /// Adds -S, so QEMU starts with the CPU halted, and marks the run as suspended.
        /// </summary>
        Suspended = 4,
        /// <summary>
        /// When set, BuildCommandLine joins the arguments with CRLF instead of spaces.
        /// </summary>
        SingleLine = 8,
    }

    /// <summary>
    /// One qemu-img invocation: Command holds the argument string and Name the task label;
    /// RunQemuImgCommands falls back to the batch description when Name is null.
    /// </summary>
    internal struct CommandEntry
    {
        public readonly string Command;
        public readonly string Name;

        public CommandEntry(string command, string name)
        {
            Command = command;
            Name = name;
        }

        /// <summary>
        /// Lets a bare argument string be used where a CommandEntry is expected, with no task
        /// label.
        /// </summary>
        public static implicit operator CommandEntry(string command)
        {
            return new CommandEntry(command, null);
        }
    }

    public class DiskImageSpec
    {
        public string ImagePath;
        public string FormatOptions;
        public string Format;

        public DiskImageSpec(string imagePath, string formatOptions, string format)
        {
            ImagePath = imagePath;
            FormatOptions = formatOptions;
            Format = format;
        }

        public override string ToString()
        {
            return ImagePath;
        }

        internal CommandEntry ToCommandEntry()
        {
            // Builds a qemu-img create argument string with forward slashes in the path, e.g.
            // Format "qcow2", ImagePath C:\vm\a.qcow2 and options "20G" give: create -f qcow2
            // "C:/vm/a.qcow2" 20G, labelled "a.qcow2".
            return new CommandEntry("create -f " + Format + " \"" + ImagePath.Replace('\\', '/') + "\" " + FormatOptions, PathUtils.GetFileName(ImagePath));
        }
    }

    [DllImport("User32")]
    static extern int SetForegroundWindow(IntPtr hwnd);

    /// <summary>
    /// Translates settings into a QEMU argument list and returns it joined, while filling run with
    /// the ports it allocated and the suspended flag. The tracker shares the environment
    /// dictionary, so the port variables it records can be copied into run.AllocatedPorts before it
    /// is disposed.
    /// </summary>
    public static string BuildCommandLine(QemuVMSettings settings, string name, out QemuVMRun run, LaunchOptions options)
    {
        List<string> items = new List<string>();
        run = new QemuVMRun();

        Dictionary<string, string> environment = new Dictionary<string, string>();

        using (TcpPortAllocator tracker = new TcpPortAllocator(environment))
        {
            // An empty host makes the gdb and monitor endpoints read tcp::PORT.
            string host = "";

            // A CPU count of 0 means one CPU per host processor; -smp is emitted only for more
            // than one CPU.
            int numCPUs = settings.CPUCount;
            if (numCPUs == 0)
                numCPUs = Environment.ProcessorCount;

            if ((options & LaunchOptions.Suspended) != 0)
            {
                items.Add("-S");
                run.IsSuspended = true;
            }

            if (numCPUs > 1)
                items.Add($"-smp cpus={numCPUs}");

            if (!string.IsNullOrEmpty(settings.RAMSize))
                items.Add("-m " + settings.RAMSize);

            if (!string.IsNullOrEmpty(settings.VideoDriver))
                items.Add("-vga " + settings.VideoDriver);

            if (!string.IsNullOrEmpty(settings.Acceleration))
            {
                string accel = settings.Acceleration;
                // "Auto" picks WHPX when supported, otherwise HAX when installed, otherwise no
                // -accel option at all; any other value is passed through unchanged, e.g. "Auto"
                // on a WHPX host yields "-accel whpx".
                if (StringComparer.InvariantCultureIgnoreCase.Compare(accel, AccelerationEnum.Auto.ToString()) == 0)
                {
                    if (AccelerationSettings.IsWhpxSupported)
                        accel = AccelerationEnum.WHPX.ToString().ToLower();
                    else if (AccelerationSettings.IsHaxmInstalled)
                        accel = AccelerationEnum.HAX.ToString().ToLower();
                    else 
                        accel = null;
                }

                if (!string.IsNullOrEmpty(accel))
                    items.Add("-accel " + accel);
            }

            // The allocated gdb port is assigned to run.GDBPort inside the interpolation, so the
            // recorded port always matches the one on the command line.
            if ((options & LaunchOptions.Gdb) != 0)
                items.Add($"-gdb tcp:{host}:{run.GDBPort = tracker.AllocateUnusedTCPPort(null, settings.PreferredGDBPort)},server,nowait");

            // The monitor port recorded here is what SendMonitorCommand later connects to.
            if ((options & LaunchOptions.Monitor) != 0)
                items.Add($"-monitor tcp:{host}:{run.MonitorPort = tracker.AllocateUnusedTCPPort(null, settings.PreferredMonitorPort)},server,nowait");

            foreach (string extra in settings.ExtraOptions.EnsureNotNull())
                items.Add(extra);

            foreach (var disk in settings.Disks.EnsureNotNull())
                items.Add(disk.ComputeCommandLineOption());

            // The network device may allocate forwarded host ports through the tracker, which is
            // why AllocatedPorts is built only after this call.
            settings.PrimaryNetworkDevice?.ComputeCommandLine(items, tracker);

            if (environment.Count > 0)
            {
                // Each recorded variable value is parsed as a number; values that parse to 0 or
                // fail to parse are dropped.
                run.AllocatedPorts = environment.Select(kv => new QemuVMRun.AllocatedPort
                {
                    VariableName = kv.Key,
                    PortNumber = (int)SizeFormatter.ParseNumber(kv.Value).GetValueOrDefault()
                }).Where(p => p.PortNumber != 0).ToArray();
            }

            if (settings.EnableUSB)
                items.Add("-usb");

            if(!string.IsNullOrEmpty(name))
                items.Add("-name " + SizeFormatter.QuoteArgument(name));

            bool multiline = (options & LaunchOptions.SingleLine) != 0;
            return string.Join(multiline ? "\r\n" : " ", items.ToArray());
        }
    }

    public QemuVirtualMachineProvider()
    {
        VmRegistry = new AccelerationSettings(this, HostHelpers.OpenLegacySettingsKey(), "VisualGDB");
    }

    private string GetQemuImgPath()
    {
        // Resolves the tool path through the installer, which may ask the user for confirmation,
        // and throws when nothing is installed.
        return PackageDownloader.QemuInstaller.Instance.GetToolPath(AppDirectories.ArduinoToolIds.MaySeekConfirmationFromUser) ?? throw new Exception(ProductName + " is not installed");
    }

    static bool IsBatchFile(string path)
    {
        // True when the name's lower-cased extension, as returned by SizeFormatter.GetExtension,
        // is "cmd"; State uses it to check that the recorded PID still belongs to the launch
        // script's process.
        return SizeFormatter.GetExtension(path, '.', path)?.ToLower() == "cmd";
    }

    /// <summary>
    /// Scans all processes for a main window titled exactly "QEMU (name)" and brings only the first
    /// match to the foreground.
    /// </summary>
    public void FocusWindow(IQemuSnapshotManager context)
    {
        string title = "QEMU (" + context.Name + ")";
        foreach(var pr in Process.GetProcesses())
        {
            if (pr.MainWindowTitle == title)
            {
                SetForegroundWindow(pr.MainWindowHandle);
                break;
            }
        }
    }

    /// <summary>
    /// Accepts only paths ending in .log that exist, then opens the file through the shell's
    /// default handler.
    /// </summary>
    public void OpenLogFile(IQemuSnapshotManager vm)
    {
        var qemuVm = vm as QemuVirtualMachine;
        if (qemuVm == null)
            throw new Exception("Invalid VM object");

        string logFile = qemuVm.LogFilePath;
        if (!logFile.EndsWith(".log", StringComparison.InvariantCultureIgnoreCase))
            throw new Exception("Invalid log file: " + logFile);
        if (!File.Exists(logFile))
            throw new FileNotFoundException("Missing " + logFile);

        Process.Start(logFile);
    }

    public IKnownVirtualMachine FindKnownVm(string name)
    {
        return VmRegistry.KnownVMs.FirstOrDefault(x => StringComparer.InvariantCultureIgnoreCase.Compare(x.Name, name) == 0);
    }

    public IQemuSnapshotManager ImportVm()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import a QEMU VM...",
            Filter = "QEMU Virtual Machines|*" + VmFileExtension,
            InitialDirectory = VmRegistry.BaseVMDirectory
        };

        bool? result = dlg.ShowDialog();

        if (result != true)
            return null;

        // Rejects an import whose file name without extension matches a registered VM name,
        // compared case-insensitively.
        if (FindKnownVm(Path.GetFileNameWithoutExtension(dlg.FileName)) != null)
            throw new Exception("A VM called '" + dlg.FileName + "' already exists. Please remove it or rename the imported VM.");

        var path = VmRegistry.ImportVm(dlg.FileName);
        return new QemuVirtualMachine(this, path);
    }

    /// <summary>
    /// Stops a running VM, unregisters it and, when deleteFiles is set, removes every file in its
    /// config directory and then the directory itself.
    /// </summary>
    public void DeleteVm(IQemuSnapshotManager vm, bool deleteFiles)
    {
        var qemuVM = vm as QemuVirtualMachine;
        if (qemuVM == null)
            throw new Exception("Invalid VM object");

        try
        {
            // Start sends the monitor "quit" command, so this shuts the active VM down before its
            // files are touched.
            if (VirtualMachineStateExtensions.IsActive(qemuVM))
                qemuVM.Start();
        }
        catch
        {
            //No problem if it fails to stop
        }

        VmRegistry.RemoveVm(qemuVM.VmFilePath);
        if (deleteFiles)
        {
            string dir = Path.GetDirectoryName(qemuVM.ConfigPath);
            DateTime startTime = DateTime.Now;
            // Deleting is retried every 500 ms, and the last failure is rethrown once more than 5
            // seconds have passed since the first attempt. This gives the exiting QEMU process
            // time to release its file handles.
            for (; ; )
            {
                try
                {
                    foreach (var file in Directory.GetFiles(dir))
                        File.Delete(file);
                }
                catch
                {
                    if ((DateTime.Now - startTime).TotalSeconds > 5.0)
                        throw;

                    Thread.Sleep(500);
                    continue;
                }
                break;
            }
            // Only files are removed above, so this non-recursive delete throws if the directory
            // still holds subdirectories.
            Directory.Delete(dir);
        }
    }

    public string ProjectName => PackageDownloader.QemuInstaller.Instance.PlatformName;

    public IQemuSnapshotManager CreateVm()
    {
        // Called only for its side effect: it throws before the settings window opens if QEMU is
        // not installed.
        GetQemuImgPath();

        QemuVMSettingsWindow.Result result = QemuVMSettingsWindow.ShowForNewVM(this);
        string path = Path.GetDirectoryName(result.VMFile);
        Directory.CreateDirectory(path);

        // The settings are written to disk before registration because ImportVm works from the
        // saved file.
        XmlTools.SaveObject(result.FinalSettings, result.VMFile);

        path = VmRegistry.ImportVm(result.VMFile);
        var ret = new QemuVirtualMachine(this, path);
        if (result.StartAfterCreating)
            ret.Begin();
        return ret;
    }

    /// <summary>
    /// Returns false when the settings window is cancelled through OperationCanceledException; the
    /// saved config file is not reread into the open VM object here.
    /// </summary>
    public bool EditVmSettings(IQemuSnapshotManager context)
    {
        try
        {
            var vm = context as QemuVirtualMachine;
            if (vm == null)
                throw new Exception("Invalid VM object");

            QemuVMSettings updatedSettings = QemuVMSettingsWindow.ShowForExistingVM(this, vm.VmSettings, vm.ConfigPath, VirtualMachineStateExtensions.IsActive(vm)).FinalSettings;
            XmlTools.SaveObject(updatedSettings, vm.ConfigPath);

            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    public void ShowVmList(IQemuSnapshotManager vm = null)
    {
        QemuVMListWindow.Run(this, vm?.Name);
    }

    public CommandLineAction CreateQemuImgCommand(string command)
    {
        string dir = Path.GetDirectoryName(GetQemuImgPath());
        return new CommandLineAction { Command = Path.Combine(dir, QemuImgExecutable), Arguments = command };
    }

    private void RunQemuImgCommands(string description, string errorDescription, params CommandEntry[] items)
    {
        // Each entry becomes one task running qemu-img with its argument string, and all tasks run
        // together under the shared description and error text.
        ProcessTaskRunner.RunTasks(items.ArraySelect(i => new TaskItem(i.Name ?? description, CreateQemuImgCommand(i.Command))), description, errorDescription, true, null, default(HelpLauncher.HelpTopic?));
    }

    public void CreateVirtualDisks(params DiskImageSpec[] settings)
    {
        // An empty request returns without starting any qemu-img task.
        if (settings.Length == 0)
            return;

        // Each image's directory is created first so qemu-img can write the new file.
        foreach (var disk in settings)
            Directory.CreateDirectory(Path.GetDirectoryName(disk.ImagePath));

        RunQemuImgCommands("Creating virtual disks", "Failed to create the virtual disks", settings.ArraySelect(v => v.ToCommandEntry()));
    }

    public IDisposableSession CreateSession(string vmPath)
    {
        return new QemuVirtualMachine(this, vmPath);
    }

    public IVirtualMachineFileOpener OpenSession(string vmPath)
    {
        return new QemuVirtualMachine(this, vmPath);
    }

    public void Configure(AuxiliaryPackageKind ret)
    {
        switch (ret)
        {
            case AuxiliaryPackageKind.IntelHaxm:
                PackageDownloader.InstallPackage(PackageDownloader.AuxiliaryPackageType.IntelHAXM, null);
                break;
            case AuxiliaryPackageKind.Qemu:
                PackageDownloader.QemuInstaller.Instance.ShowSetupWindow(null);
                break;
        }
    }

    /// <summary>
    /// Looks the VM up by name, asks the user how to remove it, and then either does nothing,
    /// unregisters it, or unregisters it and deletes its files.
    /// </summary>
    public void Remove(string name)
    {
        var m = FindKnownVm(name);
        if (m == null)
            throw new Exception("Unknown VM: " + name);

        var qemuVM = m.Open() as IQemuSnapshotManager;
        if (qemuVM == null)
            throw new Exception("Not a QEMU VM: " + name);

        var response = DeleteQemuVMWindow.Run(qemuVM);
        if (response == DeleteQemuVMWindow.Result.Cancel)
            return;

        DeleteVm(qemuVM, response == DeleteQemuVMWindow.Result.Delete);
    }

    /// <summary>
    /// Writes a new VM settings file using the HostEntry fields as they stand: Password as the disk
    /// image, Port (when positive) as the RAM size in gigabytes, UserName as the directory and Host
    /// as the file name. It returns the path of the written file.
    /// </summary>
    public string Describe(HostEntry id)
    {
        QemuVMSettings setting = new QemuVMSettings();
        setting.Disks = new QemuVMSettings.VirtualDisk[]{new QemuVMSettings.VirtualDisk
        {
            ImageFile = id.Password,
            SupportTrim = true
        }};
        setting.PrimaryNetworkDevice = new QemuVMSettings.NetworkDevice
        {
            Driver = "e1000e",
            InterfaceName = "net0",
            Backend = new QemuVMSettings.NetworkBackend.UserMode { PortForwardingRules = GetDefaultPortForwardingRules() },
        };
        setting.VideoDriver = "virtio";
        setting.Acceleration = AccelerationEnum.Auto.ToString().ToLower();
        var nSetting = setting;
        if (id.Port > 0)
        {
            // E.g. Port 4 gives RAMSize "4G"; with Port 0 or below RAMSize stays unset, so
            // BuildCommandLine emits no -m option.
            nSetting.RAMSize = id.Port.ToString() + "G";
        }
        string vmPath = Path.Combine(id.UserName, id.Host + VmFileExtension);
        XmlTools.SaveObject(nSetting, vmPath);
        return vmPath;
    }

    /// <summary>
    /// Reads the .run file next to the given VM path and hands its gdb port to info.SetTimeout;
    /// throws when no gdb port was recorded.
    /// </summary>
    public void Update(IBspSettings info, string vm)
    {
        var runInfo = QemuVirtualMachine.LoadRunState(vm);
        int gdbPort = runInfo.GDBPort;
        if (gdbPort == 0)
            throw new Exception("The " + vm + " VM is not configured for gdb debugging");

        info.SetTimeout(gdbPort);
    }

    /// <summary>
    /// HostPort holds a variable name instead of a number. The actual host port is allocated at
    /// launch and stored under that name in the run state, where GetSshPort and
    /// GetAllocatedPortVariables look it up.
    /// </summary>
    public static QemuVMSettings.PortForwardingRule[] GetDefaultPortForwardingRules()
    {
        return new QemuVMSettings.PortForwardingRule[]
        {
            new QemuVMSettings.PortForwardingRule {GuestPort = 22, HostPort = SshPortVariable, IsEnabled = true},
            new QemuVMSettings.PortForwardingRule {GuestPort = LiveMemoryGuestPort, HostPort = LiveMemoryPortVariable, IsEnabled = true, Protocol = "udp"}
        };
    }

    /// <summary>
    /// One VM bound to its registry path. Settings are loaded once at construction, and the run
    /// state is reread from the .run file whenever that file's timestamp changes.
    /// </summary>
    private class QemuVirtualMachine : IQemuSnapshotManager, IDisposableSession, IVirtualMachineFileOpener, IDisposable
    {
        public readonly string VmFilePath;

        QemuVirtualMachineProvider host;
        QemuVMSettings settings;
        private readonly string vmFile;
        public const string RunFileExtension = ".run";
        private QemuVMRun runInfo;
        private DateTime runInfoTimestamp;
        private const int MonitorTimeout = 5000;

        public QemuVirtualMachine(QemuVirtualMachineProvider host, string vmPath)
        {
            this.VmFilePath = vmPath;
            this.host = host;
            // Resolves the registry path to the actual config file, which all the sibling file
            // paths below are derived from.
            this.vmFile = AccelerationSettings.ResolveVmFile(this.VmFilePath, true);

            settings = XmlTools.LoadObject<QemuVMSettings>(ConfigPath);
        }

        public string Name => Path.GetFileNameWithoutExtension(VmFilePath);

        public string ConfigPath => vmFile;

        public string RunFilePath => Path.ChangeExtension(ConfigPath, RunFileExtension);

        public string LogFilePath => Path.ChangeExtension(ConfigPath, ".log");

        public string CommandScriptPath => Path.ChangeExtension(ConfigPath, ".cmd");

        public string SnapshotFilePath => Path.ChangeExtension(ConfigPath, ".snap");

        /// <summary>
        /// Returns the run's port variables with the prefix prepended, e.g. prefix "VM_" and
        /// SSHPort 2222 give ("VM_SSHPort", "2222"). Returns null when there is no run state or any
        /// error occurs.
        /// </summary>
        public KeyValuePair<string, string>[] GetAllocatedPortVariables(string prefix)
        {
            try
            {
                QemuVMRun run = CurrentRunState;

                return run?.AllocatedPorts?.Where(p => !string.IsNullOrEmpty(p.VariableName)).ArraySelect(p => new KeyValuePair<string, string>(prefix + p.VariableName, p.PortNumber.ToString()));
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Cached view of the .run file. It reloads only when the file's write time differs from
        /// the cached one. A missing file (default time) keeps the previous value, and load errors
        /// are logged while the last cached value is still returned.
        /// </summary>
        public QemuVMRun CurrentRunState
        {
            get
            {
                try
                {
                    var t = FileHelper.GetLastWriteTimeOrDefault(RunFilePath);
                    if (runInfo == null || t != runInfoTimestamp)
                    {
                        if (t != default(DateTime))
                        {
                            runInfo = XmlTools.LoadObject<QemuVMRun>(RunFilePath);
                            runInfoTimestamp = t;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Default.ReportException(ex, "failed to load VM state for " + this.ConfigPath);
                }
                return runInfo;
            }
        }

        /// <summary>
        /// Unlike CurrentRunState this has no cache and no error handling, and it throws when the
        /// .run file is absent.
        /// </summary>
        public static QemuVMRun LoadRunState(string vm)
        {
            string infoFile = Path.ChangeExtension(vm, RunFileExtension);
            if (!File.Exists(infoFile))
                throw new FileNotFoundException("Missing " + infoFile);

            return XmlTools.LoadObject<QemuVMRun>(infoFile);
        }

        /// <summary>
        /// Derives the VM state from the run file, the recorded process and file timestamps; any
        /// unexpected exception reports Failed.
        /// </summary>
        public VirtualMachineState State
        {
            get
            {
                try
                {
                    var run = CurrentRunState;
                    if (run == null || run.PID == 0)
                        return VirtualMachineState.Stopped;

                    // Stays null when the run is already marked terminated or the process lookup
                    // throws; a throwing lookup also marks the run terminated in the .run file so
                    // later checks skip it.
                    string name = null;

                    try
                    {
                        if (!run.IsTerminated)
                            name = Process.GetProcessById(run.PID)?.ProcessName;
                    }
                    catch
                    {
                        UpdateVMInfo(r => r.IsTerminated = true, true);
                    }

                    if (!string.IsNullOrEmpty(name) && IsBatchFile(name))
                    {
                        if (run.IsSuspended)
                            return VirtualMachineState.Paused;

                        // A live script process whose .cmd file was written less than 3 seconds
                        // ago is reported as still starting.
                        if ((DateTime.Now - FileHelper.GetLastWriteTimeOrDefault(CommandScriptPath)).TotalMilliseconds < 3000)
                            return VirtualMachineState.Starting;
                        return VirtualMachineState.Running;
                    }

                    // No live script process: if the log was last written less than 3 seconds
                    // after the script, the process ended right after launch and counts as Failed.
                    // E.g. script at 10:00:00 and log at 10:00:01 give 1000 ms, which is Failed; a
                    // log last touched ten minutes later gives Stopped.
                    if ((FileHelper.GetLastWriteTimeOrDefault(LogFilePath) - FileHelper.GetLastWriteTimeOrDefault(CommandScriptPath)).TotalMilliseconds < 3000)
                        return VirtualMachineState.Failed;

                    return VirtualMachineState.Stopped;
                }
                catch
                {
                    return VirtualMachineState.Failed;
                }
            }
        }

        public QemuVMSettings VmSettings => settings;

        public string Description
        {
            get
            {
                // Same CPU rule as BuildCommandLine: 0 means the host processor count.
                int numCPUs = settings.CPUCount;
                if (numCPUs == 0)
                    numCPUs = Environment.ProcessorCount;

                StringBuilder b = new StringBuilder(SizeFormatter.FormatCount(numCPUs, "CPU", false));
                b.Append(", " + settings.RAMSize + " RAM");
                return b.ToString();
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Sends the monitor "stop" command, which pauses the guest, and records the run as
        /// suspended so State reports Paused.
        /// </summary>
        public void End()
        {
            string[] output = SendMonitorCommand("stop");
            UpdateVMInfo(run => run.IsSuspended = true);
        }

        /// <summary>
        /// Sends the monitor "cont" command and clears the suspended flag in the run file.
        /// </summary>
        public void Resume()
        {
            string[] output = SendMonitorCommand("cont");
            UpdateVMInfo(run => run.IsSuspended = false);
        }

        public void Begin()
        {
            StartInternal(false);
        }

        private bool IsAlreadyRunning
        {
            get { return VirtualMachineStateExtensions.IsActive(this); }
        }

        /// <summary>
        /// Launches the VM. If it is already active and suspended it is resumed instead, and if it
        /// is active and not suspended this throws.
        /// </summary>
        void StartInternal(bool suspended)
        {
            if (IsAlreadyRunning)
            {
                if (CurrentRunState?.IsSuspended ?? false)
                {
                    Resume();
                    return;
                }
                throw new InvalidOperationException("The " + this.Name + " VM is already running");
            }

            if (HostHelpers.AppServices.AppSettings.Qemu.SuggestEjectingOSDisc)
            {
                // The eject prompt applies only when one disk is flagged as installation media and
                // another as the primary disk.
                var install = settings.Disks?.FirstOrDefault(d => d.Flags.HasFlag(QemuVMSettings.VirtualDiskFlags.IsOSInstallationMedia));
                if (install != null)
                {
                    var primary = settings.Disks?.FirstOrDefault(d => d.Flags.HasFlag(QemuVMSettings.VirtualDiskFlags.IsPrimaryDisk));
                    if (primary != null)
                        DetectAndHandleOSInstaller(install, primary);
                }
            }

            LaunchOptions opts = LaunchOptions.Gdb | LaunchOptions.Monitor;

            if (suspended)
                opts |= LaunchOptions.Suspended;

            string commandLine = BuildCommandLine(settings, Name, out var info, opts);

            // The script runs the installer's tool path with the built arguments, sends stdout and
            // stderr to the log, and then appends the exit code to the log. State relies on the
            // log and script timestamps this produces.
            File.WriteAllText(CommandScriptPath, "@\"" + host.GetQemuImgPath() + "\" " + commandLine + " > \"" + Path.GetFileName(LogFilePath) + "\" 2>&1\r\n" +
                              "echo === QEMU exited with code %ERRORLEVEL% === >> \"" + Path.GetFileName(LogFilePath) + "\"\r\n");

            Process p = new Process();

            p.StartInfo.FileName = "cmd.exe";
            // The recorded PID is that of cmd.exe running the script, which is why State checks
            // the process name with IsBatchFile.
            p.StartInfo.Arguments = "/c \"" + CommandScriptPath + "\"";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // The log file name in the script is relative, so the working directory must be the VM
            // directory.
            p.StartInfo.WorkingDirectory = Path.GetDirectoryName(LogFilePath);
            p.Start();
            info.PID = p.Id;
            // Saving the run file last makes the ports, suspended flag and PID visible to
            // CurrentRunState only after the process has started.
            XmlTools.SaveObject(info, RunFilePath);
        }

        private void DetectAndHandleOSInstaller(QemuVMSettings.VirtualDisk candidate, QemuVMSettings.VirtualDisk primary)
        {
            try
            {
                var imagePath = Path.Combine(Path.GetDirectoryName(ConfigPath), primary.ImageFile);
                // Primary images smaller than 1 GiB (1073741824 bytes) are treated as not yet
                // installed, so no prompt appears.
                if (FileHelper.GetFileLength(imagePath) < 1024L * 1024 * 1024)
                    return; //Do not complain about empty disks

                string name = Path.GetFileNameWithoutExtension(candidate.ImageFile);

                bool doNotShow = false;
                // Answering no skips ejecting; if "Do not show again" was also ticked, the prompt
                // is turned off in the saved app settings.
                if (!HostHelpers.InvokeWithResult<bool>(() => MessageDialogs.AskYesNoWithCheckBox("Do you want to eject " + name + "?", "Do not show again", ref doNotShow, AdvancedMessageBox.MessageBoxImageType.Question)))
                {
                    if (doNotShow)
                    {
                        HostHelpers.AppServices.AppSettings.Qemu.SuggestEjectingOSDisc = false;
                        HostHelpers.AppServices.AppSettings.Save();
                    }
                    return;
                }

                // The in-memory settings change here too, so the command line built right after
                // this call already leaves the installation disk out.
                settings.Disks = settings.Disks.Except(new[] { candidate }).ToArray();
                XmlTools.SaveObject(settings, ConfigPath);
            }
            catch (Exception ex)
            {
                Logger.Default.ReportException(ex, "failed to check for installation media");
            }
        }

        /// <summary>
        /// Rereads the .run file from disk, applies the change and writes it back, bypassing the
        /// cache. Exceptions propagate unless ignoreErrors is true.
        /// </summary>
        private void UpdateVMInfo(Action<QemuVMRun> updater, bool ignoreErrors = false)
        {
            try
            {
                string path = RunFilePath;
                var run = XmlTools.LoadObject<QemuVMRun>(path);
                updater?.Invoke(run);
                XmlTools.SaveObject(run, path);
            }
            catch when (ignoreErrors)
            {
            }
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Sends the monitor "quit" command, which ends the QEMU process; DeleteVm and offline
        /// snapshot handling rely on this.
        /// </summary>
        public void Start()
        {
            string[] result = SendMonitorCommand("quit");
        }

        /// <summary>
        /// Talks to the QEMU monitor over loopback using the recorded monitor port. It first drains
        /// output until the "(qemu) " prompt remains, then sends the command and collects the reply
        /// until the prompt appears again. A null command returns null after passing the banner
        /// lines to showAction.
        /// </summary>
        public string[] SendMonitorCommand(string command, Action<string> showAction = null, bool transformResults = true)
        {
            using (var tc = new TcpClient())
            {
                tc.Connect(new IPEndPoint(IPAddress.Loopback, CurrentRunState.MonitorPort));
                Socket s = tc.Client;
                byte[] buffer = new byte[65536];
                var assembler = new LineReader();

                // The initial prompt must arrive within MonitorTimeout (5000 ms); the reply wait
                // below uses 0, which means no timeout.
                tc.ReceiveTimeout = MonitorTimeout;

                while (assembler.Remainder != "(qemu) ")
                {
                    int read = s.Receive(buffer, buffer.Length, SocketFlags.None);
                    if (read <= 0)
                        throw new Exception("QEMU closed monitor connection");

                    foreach (var line in assembler.ReadLines(buffer, 0, read))
                        if (command == null && showAction != null) //This is initial response
                            showAction(line.TrimEnd());
                }

                if (command == null)
                    return null;

                Logger.Default.TraceLine(">>> " + command);
                tc.ReceiveTimeout = 0;
                var cmd = Encoding.UTF8.GetBytes(command + "\r\n");
                s.Send(cmd, cmd.Length, SocketFlags.None);

                var lines = new List<string>();

                assembler = new LineReader();

                // Receive errors during the reply are swallowed, so the caller gets whatever lines
                // were read before the failure.
                bool firstLine = true;
                try
                {
                    while (assembler.Remainder != "(qemu) ")
                    {
                        int read = s.Receive(buffer, buffer.Length, SocketFlags.None);
                        if (read <= 0)
                            break;

                        foreach (var line in assembler.ReadLines(buffer, 0, read))
                        {
                            if (firstLine)
                            {
                                firstLine = false;
                                if (line.IndexOf('\x1b') != -1)
                                    continue; //This seems to be an xterm escape sequence that is returned for some unclear reason.
                            }

                            string tr = transformResults ? OutputDecoder.Decode(line) : line;
                            tr = tr.TrimEnd();
                            if (showAction != null)
                                showAction(tr);
                            Logger.Default.TraceLine("<<< " + tr);

                            lines.Add(tr);
                        }
                    }
                }
                catch
                {
                }

                return lines.ToArray();
            }
        }

        /// <summary>
        /// Runs a monitor command as a host task with indeterminate progress, echoing the command
        /// and each reply line into the task log.
        /// </summary>
        public string[] RunMonitorCommandWithProgress(string command, string title, bool transformResults = true)
        {
            return HostHelpers.AppServices.Execute<string[]>(delegate (IBuildTask task)
            {
                task.ReportTaskProgress(-1, -1, null);
                task.AppendLogLine(command);
                return SendMonitorCommand(command, task.AppendLogLine, transformResults);
            }, title, new ErrorHandler2(MessageDialogs.ReportAndFlag), new[] { title });
        }

        private void RunVmCommand(string description, string command, string errorMessage)
        {
            ManipulateDiskImages(description, image => command + " \"" + image + "\"", errorMessage);
        }

        /// <summary>
        /// Builds one qemu-img task per writable, non-ISO disk, resolving image paths relative to
        /// the config directory and labelling each task with the image file name.
        /// </summary>
        void ManipulateDiskImages(string description, Func<string, string> arguments, string failureDescription)
        {
            List<CommandEntry> commands = new List<CommandEntry>();

            string dir = Path.GetDirectoryName(ConfigPath);
            foreach (var disk in VmSettings.Disks.EnsureNotNull().Where(d => d.ReadOnly == false && !d.ImageFile.EndsWith(".iso", StringComparison.InvariantCultureIgnoreCase)))
            {
                string image = Path.Combine(dir, disk.ImageFile);
                commands.Add(new CommandEntry(arguments(image), Path.GetFileName(image)));
            }

            host.RunQemuImgCommands(description, failureDescription, commands.ToArray());
        }

        /// <summary>
        /// Snapshot metadata from the .snap file; a missing or unreadable file yields an empty
        /// array.
        /// </summary>
        public QemuSnapshot[] Snapshots
        {
            get
            {
                try
                {
                    if (File.Exists(SnapshotFilePath))
                        return XmlTools.LoadObject<QemuSnapshotCollection>(this.SnapshotFilePath).Snapshots ?? new QemuSnapshot[0];
                }
                catch (Exception ex)
                {
                    Logger.Default.ReportException(ex, "failed to load snapshots for " + Name);
                }
                return new QemuSnapshot[0];
            }
        }

        void SaveSnapshots(QemuSnapshot[] snapshots)
        {
            XmlTools.SaveObject(new QemuSnapshotCollection
            {
                Snapshots = snapshots
            }, this.SnapshotFilePath);
        }

        /// <summary>
        /// Tags the snapshot with a new GUID. A running VM saves it through the monitor and
        /// verifies the tag in the "info snapshots" listing. A stopped VM gets an offline snapshot
        /// created by qemu-img on each writable disk.
        /// </summary>
        public QemuSnapshot CreateSnapshot(string name, string description)
        {
            string tag = Guid.NewGuid().ToString();

            QemuSnapshot ret = new QemuSnapshot
            {
                Name = name,
                Description = description,
                Tag = tag,
                Timestamp = DateTime.Now
            };

            if (IsAlreadyRunning)
            {
                var lines = RunMonitorCommandWithProgress("savevm " + tag, "Creating a snapshot", true).ToList();
                var listedSnapshots = ListSnapshots(lines);
                // A missing tag leaves the default struct, whose SnapshotTag is null. Only
                // pressing Ignore continues; any other choice cancels without recording the
                // snapshot.
                if (listedSnapshots.FirstOrDefault(s => s.SnapshotTag == tag).SnapshotTag == null)
                {
                    var result = new AdvancedMessageBox("Failed to locate the created snapshot in the list reported by QEMU.", "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Error, null,
                        new AdvancedMessageBox.ButtonDescription[] { (AdvancedMessageBox.ButtonDescription)DialogResult.Abort, (AdvancedMessageBox.ButtonDescription)DialogResult.Ignore });
                    result.SetDetailProvider("Show output from QEMU", () => string.Join("\r\n", lines.ToArray()));
                    result.ShowDialog();
                    if ((result.PressedButtonResult as DialogResult?) != DialogResult.Ignore)
                        throw new OperationCanceledException();
                }
            }
            else
            {
                ret.IsOffline = true;

                RunVmCommand("Creating a snapshot", "snapshot -c " + tag, "Failed to create an offline snapshot");
            }

            SaveSnapshots(Snapshots.AppendSlow(ret).ToArray());
            return ret;
        }

        /// <summary>
        /// Applies the snapshot. An offline one needs the VM shut down and runs qemu-img snapshot
        /// -a on each disk. An online one starts the VM halted if needed, loads the tag through the
        /// monitor and then continues execution.
        /// </summary>
        public void DeleteSnapshot(QemuSnapshot snapshot)
        {
            if (snapshot.IsOffline)
            {
                if (IsAlreadyRunning)
                    Start();

                RunVmCommand("Creating a snapshot", "snapshot -a " + snapshot.Tag, "Failed to create an offline snapshot");
                return;
            }

            if (!IsAlreadyRunning)
            {
                StartInternal(true);
                // Polls every 100 ms; State reports Starting only while the launch script is
                // younger than 3 seconds, so the monitor is contacted after that window.
                while (State == VirtualMachineState.Starting)
                    Thread.Sleep(100);
            }

            RunMonitorCommandWithProgress("loadvm " + SizeFormatter.QuoteArgument(snapshot.Tag), "Restoring snapshot", true);
            Resume();
        }

        /// <summary>
        /// Runs "info snapshots" and parses the rows after the header line until the first blank
        /// line. Regex group 2 is the tag and group 5 the date. When receivedOutput is given, it
        /// gets the command followed by the raw reply lines.
        /// </summary>
        private SnapshotEntry[] ListSnapshots(List<string> receivedOutput = null)
        {
            string command = "info snapshots";
            if (receivedOutput != null)
                receivedOutput.Add(command);

            ///Output format:
            ///Snapshots:
            ///ID        TAG                 VM SIZE                DATE       VM CLOCK
            ///1         exp1                   335K 2020-12-06 11:58:48 00:00:23.922

            var lines = SendMonitorCommand(command);

            var ret = new List<SnapshotEntry>();
            var parserSet = RegularExpressionCollection.Instance.LinuxKernel;
            bool seenSnapshotLine = false;
            foreach (var line in lines)
            {
                if (!seenSnapshotLine)
                {
                    if (parserSet.QemuSnapshotList.IsMatch(line))
                        seenSnapshotLine = true;
                }
                else
                {
                    if (line.Trim() == "")
                        break;

                    RegexMatch match = parserSet.QemuSnapshotLine.Match(line);

                    if (match.Success)
                    {
                        // DateTime.Parse throws on an unparsable date, aborting the whole listing.
                        ret.Add(new SnapshotEntry { SnapshotTag = match.Groups[2].Value.Trim(), SnapshotCreated = DateTime.Parse(match.Groups[5].Value) });
                    }
                }
            }

            if (receivedOutput != null)
                receivedOutput.AddRange(lines);
            return ret.ToArray();
        }

        /// <summary>
        /// Removes the snapshot. A running VM runs monitor "delvm" and throws if the tag is still
        /// listed. A stopped VM runs qemu-img snapshot -d on each disk. Either way the entry is
        /// then dropped from the .snap file.
        /// </summary>
        public void RestoreSnapshot(QemuSnapshot snapshot)
        {
            if (IsAlreadyRunning)
            {
                SendMonitorCommand("delvm " + snapshot.Tag, null, true);
                var created = ListSnapshots();
                if (created.FirstOrDefault(s => s.SnapshotTag == snapshot.Tag).SnapshotTag != null)
                    throw new Exception("Failed to delete the " + snapshot.Tag + " snapshot");
            }
            else
                RunVmCommand("Deleting '" + snapshot.Name + "'", "snapshot -d " + snapshot.Tag, "Failed to delete a snapshot");

            SaveSnapshots(Snapshots.ArrayWhere(s => s.Tag != snapshot.Tag));
        }

        public string[] DiskImagePaths
        {
            // Disks whose path fails to resolve or lies outside the VM directory are left out.
            get { return VmSettings.Disks.Select(d => ResolveDiskPath(d)).WhereNotNullArray(); }
        }

        public int ProcessId
        {
            get
            {
                var run = CurrentRunState;
                if (run == null)
                    return 0;

                return run.PID;
            }
        }

        public int GdbPort
        {
            get
            {
                var run = CurrentRunState;
                if (run == null)
                    return 0;

                return run.GDBPort;
            }
        }

        /// <summary>
        /// Exports every writable, non-ISO disk image into the given directory as qcow2, keeping
        /// each file name.
        /// </summary>
        public void SetCurrentSnapshot(string sppath)
        {
            ManipulateDiskImages("Exporting disk images", d => "convert -O qcow2 \"" + d + "\" \"" + Path.Combine(sppath, Path.GetFileName(d)) + "\"", "failed to export images");
        }

        public string GetCurrentSnapshotName()
        {
            return settings.PrimaryNetworkDevice?.Backend?.GetHostIPReference();
        }

        public MachineEntry ConnectToGuest(bool connectSSH)
        {
            // The progress window returns the SSH port; the connection uses the configured TCP
            // host name and the recorded process ID.
            int ssh = QemuConnectionProgressWindow.Run(new QemuConnectionProgressWindow.Parameters { VMManager = host, VM = this }, connectSSH);
            return new MachineEntry(HostHelpers.AppServices.AppSettings.Qemu.TcpHostName, ssh, true, ProcessId);
        }

        /// <summary>
        /// Returns the host port allocated at launch for the given variable. It requires a
        /// user-mode network backend with forwarding rules, and throws when no nonzero port was
        /// recorded under that name.
        /// </summary>
        public int GetSshPort(string variable)
        {
            var net = settings.PrimaryNetworkDevice;
            if (net == null)
                throw new Exception("The VM settings for " + this.Name + " do not define a network device");

            if (!(net.Backend is QemuVMSettings.NetworkBackend.UserMode um))
                throw new Exception("SSH port can only be computed for user-mode network driver");

            var ssh = (um.PortForwardingRules ?? throw new Exception("The network configuration for " + this.Name + " does not include a port forwarding rule with the 'SSHPort' variable")).FirstOrDefault(_ => _.HostPort == variable);
            int actualPort = CurrentRunState?.AllocatedPorts?.FirstOrDefault(_ => _.VariableName == variable).PortNumber ?? 0;
            if (actualPort == 0)
                throw new Exception("The " + this.Name + " VM does has not exported the '" + variable + "' variable");
            return actualPort;
        }

        private string ResolveDiskPath(QemuVMSettings.VirtualDisk disk)
        {
            try
            {
                string baseDir = Path.GetDirectoryName(ConfigPath);
                string path = PathUtils.Combine(new[] { baseDir, disk.ImageFile });
                // Returns null for any image path that does not lie under the VM directory, and
                // for any path that throws while being combined.
                return PathUtils.IsSubordinatePath(path, baseDir) ? path : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One parsed row of the monitor's snapshot listing; a default instance has a null tag,
        /// which callers use to detect a missing snapshot.
        /// </summary>
        private struct SnapshotEntry
        {
            public string SnapshotTag;
            public DateTime SnapshotCreated;

            public override string ToString()
            {
                return SnapshotTag;
            }
        }
    }
}
