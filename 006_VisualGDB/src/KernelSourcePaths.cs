/*
 * Maps paths from a kernel build into the form the code database uses. Paths become either URLs
 * under a remote qualifier, or full local paths under the release's source directory or its
 * sibling `sysroot` cache. Which form is used depends on whether a qualifier exists and whether
 * the source machine is local. Only the qualifier and the local flag are serialized; the source
 * directory is supplied again when reading.
 */
using System;
using System.IO;
using MeldeTia.Tools;
using VisualGDB.LinuxKernel;

public class KernelSourcePaths
{
    public readonly string RemoteQualifier;
    private readonly string RemoteSourceDirectory;
    private readonly string KernelReleaseSysrootCacheDirectory;
    public readonly bool IsLocal;
    public const string SysrootFolderName = "sysroot";
    public const string ReleaseUrlPrefix = "vkrnl-release://";

    public bool HasRemoteQualifier { get { return RemoteQualifier != null; } }

    public static string MakeReleaseQualifier(KernelVersion version)
    {
        return ReleaseUrlPrefix + version.Release;
    }

    /// <summary>
    /// The source machine is local when no editor is passed. A remote machine must report a
    /// qualifier. A local one gets a release qualifier only when sources come from the source
    /// machine, and otherwise has none.
    /// </summary>
    public KernelSourcePaths(IFileSystemEditor sourceMachine, KernelRelease selectedKernelRelease, bool appendSourcesFromSourceMachine)
    {
        RemoteSourceDirectory = selectedKernelRelease.LocalSourceDirectory;
        IsLocal = sourceMachine == null;

        if (sourceMachine != null)
            RemoteQualifier = sourceMachine.ReadText(null) ?? throw new Exception("Could not determine the remote URL qualifier");
        else if (appendSourcesFromSourceMachine)
            RemoteQualifier = MakeReleaseQualifier(selectedKernelRelease.Version);

        KernelReleaseSysrootCacheDirectory = DetermineKernelReleaseCacheDirectory();
    }

    /// <summary>
    /// The sysroot cache sits next to the source directory, for example `C:\k\src` gives
    /// `C:\k\sysroot`. It exists only for a local source machine with a known source directory.
    /// </summary>
    private string DetermineKernelReleaseCacheDirectory()
    {
        if(!IsLocal || RemoteSourceDirectory == null)
            return null;
        return Path.Combine(Path.GetDirectoryName(RemoteSourceDirectory), SysrootFolderName);
    }

    public KernelSourcePaths(string pathQualifier, string localSourceDirectory, bool sourceMachineIsLocal)
    {
        RemoteQualifier = pathQualifier;
        RemoteSourceDirectory = localSourceDirectory;
        IsLocal = sourceMachineIsLocal;
        KernelReleaseSysrootCacheDirectory = DetermineKernelReleaseCacheDirectory();
    }

    #region Serialization

    internal void WriteTo(CacheFile.CachedProfile.CacheWriter writer)
    {
        writer.WriteString(RemoteQualifier);
        writer.WriteInt(IsLocal ? 1 : 0);
    }

    /// <summary>
    /// An empty stored qualifier reads back as null, and the given cache directory becomes the
    /// source directory.
    /// </summary>
    internal static KernelSourcePaths Read(CacheFile.CachedProfile.CacheReader reader, string kernelReleaseCacheDirectory)
    {
        string sourcesMachineQualifier = reader.ReadString().NullIfEmpty();
        bool isLocal = reader.ReadInt() != 0;

        return new KernelSourcePaths(sourcesMachineQualifier, kernelReleaseCacheDirectory, isLocal);
    }

    #endregion

    /// <summary>
    /// Remote with qualifier Q: `include` becomes Q plus the slash-normalized source directory
    /// joined with `include`. Local with Q: `/usr/include` becomes `Q/sysroot/usr/include` and
    /// `include/linux` becomes `Q/source/include/linux`. Without Q, absolute paths go under the
    /// sysroot cache and relative ones under the source directory, both made full.
    /// </summary>
    public string ResolvePath(string path)
    {
        if(RemoteQualifier != null && !IsLocal)
            return RemoteQualifier + PathHelper.NormalizeSlashes(PathHelper.SafeCombinePathDontCheckInboundSlashes(RemoteSourceDirectory, path));

        if (RemoteQualifier != null)
        {
            if (path.StartsWith("/"))
                return RemoteQualifier + "/" + SysrootFolderName + path;

            return RemoteQualifier + "/" + KernelPackCache.SourceFolderName + "/" + path;
        }

        string candidatePath;

        if (path.StartsWith("/"))
            candidatePath = Path.Combine(KernelReleaseSysrootCacheDirectory, path.TrimStart('/'));
        else
            candidatePath = Path.Combine(RemoteSourceDirectory, path);

        string result = Path.GetFullPath(candidatePath);

        // If `GetFullPath` added a `\\.\` prefix the candidate lacked, the candidate itself is
        // prefixed and resolved again.
        if (result.StartsWith(@"\\.\") && !candidatePath.StartsWith(@"\\.\"))
        {
            candidatePath = @"\\.\" + candidatePath;
            result = Path.GetFullPath(candidatePath);
        }

        return result;
    }
}
