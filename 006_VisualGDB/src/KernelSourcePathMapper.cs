using BSPEngine;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Renci.SshNet.Common;
using ZalmeZa.Commands;
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.MachineInterface;
using VisualGDB.Backend.Subsystems.MachineInterface.Requests;
using VisualGDB.Backend.Subsystems.Threading;
using VisualGDB.Connections.DeploymentSubsystems.Linux.AutoDetect;
using VisualGDB.Connections.DeploymentSubsystems.Linux.Core;
using VisualGDB.DebugMethods.EmbeddedDebugProbes;
using VisualGDB.LinuxKernel.Core;
using VisualGDB.LinuxKernel.Core.Commands;
using VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel.Dialogs;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.LinuxKernel.Utils;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using VisualGDB.Utils;
using VisualGDB.Utils.DebuggerCore.Gdb;
using VisualGDB.Utils.DebuggerCore.Gdb.MIParsing;
using VisualGDB.Utils.ExternalTools;
using VisualGDB.Utils.Global_settings;
using VisualKernelDebugGdb.Commands;
using MeldeTia.Tools;

internal class KernelSourcePathMapper : SourcePathMapper
{
    private readonly string ProjectSourceDirectory;
    private readonly string RemoteSourceDir;
    private readonly bool UsePackedKernel;
    private KernelBinaryInspector PackedRelease;
    private PackedReleaseReader CachedPackedRelease;
    private KernelSourcePaths RemoteSourcePrefix;
    /// <summary>
    /// Null until tryAddRelease first runs; after that it holds whether the release project is in
    /// the solution, so the search and the prompt happen at most once per mapper.
    /// </summary>
    private bool? addedReleaseToSolution = null;

    /// <summary>
    /// A failure while opening the packed release is only logged. If the inspector was created but
    /// Open threw, CachedPackedRelease stays null and every packed path then fails the existence
    /// check. RemoteSourcePrefix is built only when remoteSourceDir is set; otherwise packed-mode
    /// resolution yields null.
    /// </summary>
    public KernelSourcePathMapper(string buildPath, string remoteSourceDir, string remoteSourcePrefix, string packedRelease, bool usePackedKernel) : base(remoteSourcePrefix)
    {
        ProjectSourceDirectory = buildPath;
        UsePackedKernel = usePackedKernel;
        this.PackedRelease = null;
        this.IsReady = true;
        if (packedRelease != null)
        {
            try
            {
                this.PackedRelease = new KernelBinaryInspector(packedRelease, false);
                this.CachedPackedRelease = this.PackedRelease?.Open();
            }
            catch (Exception ex)
            {
                Logger.Logger3.LogException(ex, "failed to read packed release parameters");
            }
        }
        this.RemoteSourceDir = remoteSourceDir;
        if (remoteSourceDir != null)
            this.RemoteSourcePrefix = new KernelSourcePaths(PackedRelease?.RootPath, remoteSourceDir, usePackedKernel);
    }

    public override string MapRemotePath(string path, TargetController controller, VariableManager variables, SourcePathMapper.SourceLookupMode mode = SourcePathMapper.SourceLookupMode.AllowDownload)
    {
        if (path == null)
            return null;
        // A relative path is made absolute against the build directory, but only when that
        // directory is itself an absolute Unix path.
        if (PathHelper.IsRelative(path) && !string.IsNullOrEmpty(ProjectSourceDirectory) && ProjectSourceDirectory[0] == '/')
            path = ProjectSourceDirectory + "/" + path;
        if (UsePackedKernel)
        {
            string remainder = path;
            if (string.IsNullOrEmpty(ProjectSourceDirectory))
                remainder = path;
            else if (PathHelper.StartsWithPath(path, ProjectSourceDirectory))
                remainder = path.Substring(ProjectSourceDirectory.Length).TrimStart(new char[] { '/' });
            string mapped = RemoteSourcePrefix?.ResolvePath(remainder);
            if (mapped != null)
            {
                try
                {
                    // The resolved path must exist, inside the packed archive when one is loaded
                    // or else on the local disk. A missing file or any exception drops the
                    // mapping, and the path then goes to the base mapper as it stands.
                    if (PackedRelease != null)
                    {
                        if (CachedPackedRelease?.FileExists(mapped) != true)
                            mapped = null;
                    }
                    else if (!File.Exists(mapped))
                        mapped = null;
                }
                catch
                {
                    mapped = null;
                }
            }
            if (mapped != null)
            {
                // Only URLs into a kernel release trigger the check for the release project in the
                // solution.
                if (mapped.StartsWith("vkrnl-release://"))
                    tryAddRelease(mapped);
                return mapped;
            }
        }
        else
        {
            string mappingApplied = null;
            // With no build directory, only relative paths are tried, placed under the remote
            // source directory and kept only if test -f succeeds on the target. Each single quote
            // is written as '\'' so the name survives shell quoting; for example, a'b becomes
            // 'a'\''b'.
            if (string.IsNullOrEmpty(ProjectSourceDirectory))
            {
                if (path.Length > 0 && path[0] != '/')
                {
                    mappingApplied = RemoteSourceDir + "/" + path;

                    if (!controller.Succeeds("test", "-f '" + mappingApplied.Replace("'", "'\\''") + "'", null, null, null, -1))
                        mappingApplied = null;
                }
            }
            else if (PathHelper.StartsWithPath(path, ProjectSourceDirectory) && RemoteSourceDir != null)
                mappingApplied = RemoteSourceDir + "/" + path.Substring(ProjectSourceDirectory.Length).TrimStart(new char[] { '/' });
            if (mappingApplied != null)
                path = mappingApplied;
        }
        return base.MapRemotePath(path, controller, variables, mode);
    }

    /// <summary>
    /// Searches the solution for a KernelProjectFactory that owns the URL; any exception counts as
    /// not added. Only when it is not added and a project registry exists is the user asked. A yes
    /// opens KernelRelease.vkrnlrelease from the packed release's folder, and if that file is
    /// missing, FileNotFoundException reaches the caller.
    /// </summary>
    private void tryAddRelease(string url)
    {
        if (addedReleaseToSolution != null)
            return;
        try
        {
            bool added = false;
            foreach (var project in HostHelpers.AppServices.ProjectRegistry.ProjectCollection.GetProjects(false))
            {
                KernelProjectFactory factory = (project?.GetReport() as KernelProjectFactory);
                if (factory?.OwnsRelease(url) == true)
                    added = true;
            }
            addedReleaseToSolution = added;
        }
        catch
        {
            addedReleaseToSolution = false;
        }
        if (addedReleaseToSolution == false && HostHelpers.AppServices.ProjectRegistry != null && MessageDialogs.AskYesNo("Stepping into " + PathHelper.GetFileName(url) + " requires adding the kernel release project to Solution Explorer. Would you like to add it now?"))
        {
            string path = Path.Combine(Path.GetDirectoryName(PackedRelease.FilePath), "KernelRelease.vkrnlrelease");
            if (!File.Exists(path))
                throw new FileNotFoundException("Missing " + path);
            HostHelpers.AppServices.ProjectRegistry.ProjectCollection.GetOrAddProject(path);
            this.addedReleaseToSolution = true;
        }
    }

    public override string MapLocalPath(string path, VariableManager variables)
    {
        if (path == null)
            return null;
        if (UsePackedKernel && RemoteSourceDir != null)
        {
            // Paths under the remote source directory are moved back onto the build directory,
            // with backslashes turned into slashes.
            if (!string.IsNullOrEmpty(RemoteSourceDir) && PathUtils.IsUnderDirectory(path, RemoteSourceDir))
            {
                string suffix = PathUtils.GetRelativePath(RemoteSourceDir, path, false).Replace('\\', '/');
                return $"{ProjectSourceDirectory.TrimEnd(new char[] { '/' })}/{suffix.TrimStart(new char[] { '/' })}";
            }
            else if (!string.IsNullOrEmpty(PackedRelease?.RootPath) && path.StartsWith(PackedRelease.RootPath))
            {
                var remainder = path.Substring(PackedRelease.RootPath.Length).TrimStart(new char[] { '/' });
                // Example with release root /rel: /rel/source/fs/open.c gives the build directory
                // plus /fs/open.c, /rel/sysroot/usr/include/x.h gives /usr/include/x.h, and
                // /rel/other/y gives /other/y.
                if (remainder.StartsWith("source/"))
                    return ProjectSourceDirectory.TrimEnd(new char[] { '/' }) + remainder.Substring("source".Length);
                else if (remainder.StartsWith("sysroot/"))
                    return remainder.Substring("sysroot".Length);
                return "/" + remainder;
            }
        }
        else
        {
            // The base mapping is moved onto the build directory when it lands under the remote
            // source directory; otherwise the base mapping is returned.
            string rv = base.MapLocalPath(path, variables);
            if (rv != null && RemoteSourceDir != null && PathHelper.StartsWithPath(rv, RemoteSourceDir))
                return ProjectSourceDirectory + "/" + rv.Substring(RemoteSourceDir.Length).TrimStart(new char[] { '/' });
        }
        return base.MapLocalPath(path, variables);
    }

    public override void Dispose()
    {
        // The base is disposed first, then the opened reader before the inspector that produced
        // it.
        base.Dispose();
        this.CachedPackedRelease?.Dispose();
        PackedRelease?.Dispose();
    }
}
