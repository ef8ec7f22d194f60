/*
 * Manages the hosts and source directories of a Linux kernel project, together with the source
 * transfer handler used before builds. LinuxKernelProjectSubsystemSettings holds the kernel debug
 * host, an optional separate build host, and the mount or transfer entries.
 * LinuxKernelProjectSubsystem chooses the effective host and the local and remote directories from
 * these settings; the module builder uses them to locate and load the Makefile. Resolve creates a
 * CustomIDEIntegrationHandler that transfers sources and adjusts its files-changed result
 * according to the kernel install mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using ZalmeZa.Commands;
using GalleRio;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using Path = System.IO.Path;

namespace VisualGDB.LinuxKernel.Subsystems
{
    [XmlType("com.visualgdb.project.linux.kernel")]
    public class LinuxKernelProjectSubsystemSettings : ProjectSubsystemSettingsBase, ILinuxSettingsSource
    {
        public RemoteHostSettings KernelDebugHost, BuildHost;
        public SourceTransferAction MainSourceTransferCommand;
        public bool SkipBuildIfNoSourceFilesChanged = true;
        public MountedDirectoryEntry MountInfo;
        public bool IgnoreFileTransferErrors;
        public LinuxKernelProjectModeSettings ProjectModeSettings;

        public string DirectAccessDirectory; //Takes precedence over the remote directory from MountInfo and MainSourceTransferCommand
    }

    public class LinuxKernelProjectModeSettings : AdvancedProjectModeSettingsBase
    {
        public bool GroupModulesByPaths = true;
    }
}

internal class LinuxKernelProjectSubsystem : IRemoteSession, IResourceHolder, IDisposable
{
    /// <summary>
    /// True only when a valid build host exists and DirectAccessDirectory is set; in that case
    /// LoadMakefile reads the Makefile remotely from ProjectPath.
    /// </summary>
    public bool IsDisposed { get { return RemoteHostSettings.IsValid(m_Settings.BuildHost) && m_Settings.DirectAccessDirectory != null; } }
    public bool IsBusy { get { return false; } }

    public LinuxKernelProjectSubsystem(ProjectInfo2 prjSettings, LinuxKernelProjectSubsystemSettings settings)
    {
        m_IDEProject = prjSettings;
        m_Settings = settings;
    }

    /// <summary>
    /// Updates the mounted directory against the build host when it is valid, otherwise against the
    /// debug host; savedLocally is then overwritten with false.
    /// </summary>
    public void Connect(VariableManager dirSource, bool compareTimestamps, out bool savedLocally)
    {
        LinuxProjectSubsystem.UpdateMountedDirectory(dirSource, m_IDEProject, RemoteHostSettings.IsValid(m_Settings.BuildHost) ? m_Settings.BuildHost : m_Settings.KernelDebugHost, m_Settings.MountInfo, compareTimestamps, out savedLocally);
        savedLocally = false;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// A valid build host takes precedence; otherwise the kernel debug host is used.
    /// </summary>
    public RemoteHostSettings HostSettings
    {
        get
        {
            if (!RemoteHostSettings.IsValid(m_Settings.BuildHost))
                return m_Settings.KernelDebugHost;
            return m_Settings.BuildHost;
        }
    }

    public bool HasBuildHost { get { return RemoteHostSettings.IsValid(m_Settings.BuildHost); } }
    public RemoteHostSettings BuildHost { get { return m_Settings.BuildHost; } }
    public RemoteHostSettings ActiveHostSettings { get { return m_Settings.KernelDebugHost; } }

    /// <summary>
    /// Requires the feature flag: without it an error is shown and OperationCanceledException stops
    /// the operation. Otherwise a transfer handler for the effective host is returned.
    /// </summary>
    public ComponentBase Resolve(ProjectContext4 bc)
    {
        if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Auditor, false))
        {
            MessageDialogs.ShowError("Your edition of VisualKernel does not support Linux Kernel projects.", new object[0]);
            throw new OperationCanceledException();
        }

        return new CustomIDEIntegrationHandler(bc, m_Settings.MainSourceTransferCommand, m_Settings.MountInfo, HostSettings, m_Settings.SkipBuildIfNoSourceFilesChanged, m_Settings.IgnoreFileTransferErrors, false);            
    }

    public void Deploy(RemoteHostSettings host, VariableManager variables, SourceDirMapping sm, VisualGDBPropertySheet[] newSheets)
    {
        LinuxProjectSubsystem.AddTransferMapping(host, variables, m_Settings.MainSourceTransferCommand, m_Settings.MountInfo, sm, SourceDirMappingEntry.MappingSource.TransferCommand);
    }

    public void Sync(TestFrameworkInfo framework, SourceDirMapping pathMapping)
    {
    }

    /// <summary>
    /// Local source directory: the mount entry's, else the transfer command's, else null.
    /// </summary>
    public string ProjectName
    {
        get
        {
            if (m_Settings.MountInfo != null)
                return m_Settings.MountInfo.LocalDirectory;
            if (m_Settings.MainSourceTransferCommand != null)
                return m_Settings.MainSourceTransferCommand.LocalDirectory;

            return null;
        }
    }
    /// <summary>
    /// Remote source directory, taken in order from DirectAccessDirectory, the mount entry and the
    /// transfer command; null when none is set.
    /// </summary>
    public string ProjectPath
    {
        get
        {
            if(!string.IsNullOrEmpty(m_Settings.DirectAccessDirectory))
                return m_Settings.DirectAccessDirectory;
            if (m_Settings.MountInfo != null)
                return m_Settings.MountInfo.RemoteDirectory;
            if (m_Settings.MainSourceTransferCommand != null)
                return m_Settings.MainSourceTransferCommand.RemoteDirectory;

            return null;
        }
    }
    public void Apply(IDataSink propertyPageContainer)
    {
        SubsystemRegistrar.RegisterPathMapping(propertyPageContainer);
        propertyPageContainer.Add(new LinuxKernelProjectPropertyPage.Stub());
    }

    public void Build(ProjectContext4 context, ProjectContext3.IToolchainRegistrar extProj, ManagedToolchain toolchain)
    {
        extProj.SetBuildLocationMacros();
    }

    public IEnumerable<ISettingsResolver> GetFiles(ProjectContext4 af)
    {
        return new ISettingsResolver[0];
    }

    public IEnumerable<IProjectTargetResolver> GetItems(ProjectContext4 af)
    {
        return new IProjectTargetResolver[0];
    }

    public bool IsConnected
    {
        get { return false; }
    }

    public IBuildContext2 Query(ProjectContext4 bc, object extraProperties)
    {
        return null;
    }

    LinuxKernelProjectSubsystemSettings m_Settings;
    ProjectInfo2 m_IDEProject;
}

internal class CustomIDEIntegrationHandler : SourceTransferHandler
{
    public CustomIDEIntegrationHandler(ProjectContext4 context, SourceTransferAction transferAction, MountedDirectoryEntry mountInfo, RemoteHostSettings host, bool skipIfUnchanged, bool ignoreErrors, bool flag)
        : base(context, transferAction, mountInfo, host, skipIfUnchanged, ignoreErrors, flag, null, null)
    {
    }

    /// <summary>
    /// After a successful base transfer, projects whose install mode is None or Prebuilt always
    /// report no changed files. For other modes, changed files are reported only when the last
    /// build succeeded.
    /// </summary>
    public override bool TransferSources(bool force, out bool filesChanged)
    {
        if (!base.TransferSources(force, out filesChanged))
            return false;

        // The mode is null when the build info is not a KernelProject.BuildProjectInfo, and then
        // neither comparison below matches.
        KernelProject.KernelInstallMode? mode = (((ProjectInfo2)Services).BuildInfo as KernelProject.BuildProjectInfo)?.InstallMode;
        if (mode == KernelProject.KernelInstallMode.None || mode == KernelProject.KernelInstallMode.Prebuilt)
        {
            filesChanged = false;
            return true;
        }

        if (filesChanged && !Services.HasLastBuildSucceeded)
            filesChanged = false;
        return true;
    }
}
