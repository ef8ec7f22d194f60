using System;
using System.IO;
using MeldeTia.Tools;

/// <summary>
/// Base of the project objects the IDE shows (CMake, kernel, Arduino and other projects): the
/// item identifiers and results the IDE's project interfaces use, and the rules that tell source,
/// header and linker script files apart.
/// </summary>
internal abstract partial class ProjectBase
{
    /// <summary>
    /// Item identifier of the project node itself in the IDE's hierarchy.
    /// </summary>
    public const uint RootItemId = 0xFFFFFFFE;

    /// <summary>
    /// Result returned from project interface methods the project does not implement (E_NOTIMPL).
    /// </summary>
    public const int NotImplementedResult = unchecked((int)0x80004001);

    /// <summary>
    /// Result of a project interface method that failed (E_FAIL).
    /// </summary>
    public const int FailedResult = unchecked((int)0x80004005);

    public enum FolderType
    {
        All,
        Project,
        Folder,
        Explicit,
        UnitTests,
    }

    /// <summary>A project-level command of the tree (ProjectBase.RaiseEvent).</summary>
    public enum ProjectEvent
    {
        Build,
        Rebuild,
        Clean,
        /// <summary>The code model is read again.</summary>
        Reload,
        /// <summary>CMake configures the project from scratch (after a failed configure).</summary>
        Reconfigure,
    }

    /// <summary>
    /// Marks the root node that a project shows in its tree.
    /// </summary>
    public interface IProjectTreeHost
    {
    }

    static readonly string[] SourceExtensions = { ".c", ".cpp", ".cc", ".cxx", ".c++", ".s", ".asm" };
    static readonly string[] HeaderExtensions = { ".h", ".hpp", ".hxx", ".inc" };
    static readonly string[] LinkerScriptExtensions = { ".ld", ".lds" };

    static bool HasExtension(string path, string[] extensions)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        return Array.IndexOf(extensions, Path.GetExtension(path).ToLowerInvariant()) >= 0;
    }

    /// <summary>
    /// Brings a document path to the one spelling the project keeps its items under, so that two
    /// spellings of one file are found as one item.
    /// </summary>
    public static void NormalizePath(ref string path)
    {
        if (!string.IsNullOrEmpty(path))
            path = PathUtils.Normalize(path);
    }

    /// <summary>
    /// C, C++ and assembly files; extensions are compared without regard to case.
    /// </summary>
    public static bool IsSourceFile(string path) => HasExtension(path, SourceExtensions);

    public static bool IsHeaderFile(string path) => HasExtension(path, HeaderExtensions);

    public static bool IsLinkerScript(string path) => HasExtension(path, LinkerScriptExtensions);
}
