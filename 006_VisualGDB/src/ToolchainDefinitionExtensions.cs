/*
 * Converts a LoadedToolchain into the ToolchainDefinition used for builds and debugging, passing
 * forceArmExtensions through to every tool-path lookup. It also computes the SourceDirMapping that
 * tells how paths seen by GDB map to local Windows paths, based on the toolchain's path style and
 * whether it is Cygwin-based.
 */
using BSPEngine;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using VisualGDB.Wizard.Toolchains;
using VisualGDBProjectHelpers;

static class ToolchainDefinitionExtensions
{
    /// <summary>
    /// gcc, g++ and gdb may be overridden by executable names set on the toolchain, while ar and
    /// objcopy always pass null and use the default name. Cygwin-based toolchains are flagged as
    /// needing Ctrl+Break.
    /// </summary>
    public static ToolchainDefinition ToToolchainDefinition(this LoadedToolchain self, bool forceArmExtensions = false)
    {
        return new ToolchainDefinition(false)
        {
            Name = self.Toolchain.ToolchainName,
            UniqueID = self.Toolchain.ToolchainID,
            Location = self.Directory,
            GCC = self.MakeToolName("gcc", forceArmExtensions, self.Toolchain.GCCExecutable),
            GXX = self.MakeToolName("g++", forceArmExtensions, self.Toolchain.GXXExecutable),
            GDB = self.MakeToolName("gdb", forceArmExtensions, self.Toolchain.GDBExecutable),
            AR = self.MakeToolName("ar", forceArmExtensions, null),
            OBJCOPY = self.MakeToolName("objcopy", forceArmExtensions, null),
            Make = self.GetGNUMakePath(forceArmExtensions),
            Ninja = self.GetNinjaPath(forceArmExtensions),
            AdditionalPathDirectories = self.GetAdditionalPath(forceArmExtensions),
            BSPToolchainObject = self,
            ExtraEnvironment = self.Toolchain.ExtraEnvironment,
            ArgumentEscapingMode = self.Toolchain.ArgumentEscapingMode,
            SourceDirMapping = self.GetSourceDirMapping(),
            RequireCtrlBreak = self.Toolchain.IsCygwinBased
        };
    }

    const char WindowsPathSeparator = '\\';

    public static SourceDirMapping GetSourceDirMapping(this LoadedToolchain self)
    {
        // An explicit style on the toolchain maps to the matching GDB style. Auto yields Cygdrive
        // for one specific toolchain ID only; otherwise the value stays null and each branch below
        // picks its own default.
        GDBPathStyle? _pathStyle = null;
        if (self.Toolchain.PathStyle == EmbeddedToolchainPathStyle.CygwinCygdrive)
            _pathStyle = GDBPathStyle.CygwinCygdrive;
        else if (self.Toolchain.PathStyle == EmbeddedToolchainPathStyle.MinGWSingleLetterFolder)
            _pathStyle = GDBPathStyle.MinGWSingleLetterFolder;
        else if (self.Toolchain.PathStyle == EmbeddedToolchainPathStyle.Auto &&
            self?.Toolchain?.ToolchainID == "com.visualgdb.xtensa-esp32-elf")
            _pathStyle = GDBPathStyle.CygwinCygdrive;

        // Cygwin maps the remote root "/" to the local Cygwin root. For example, toolchain dir
        // C:\tc with RelativeCygwinRoot "cyg" gives C:\tc\cyg\. Trailing slashes are trimmed
        // before one backslash is added, so there is exactly one separator.
        if (self.Toolchain.IsCygwinBased)
        {
            return new SourceDirMapping()
            {
                Directories = new List<SourceDirMappingEntry>
            {
                new SourceDirMappingEntry
                {
                    LocalDir = (CombinePath(self.Directory, self.Toolchain.RelativeCygwinRoot).TrimEnd(WindowsPathSeparator, '/') + WindowsPathSeparator),
                    RemoteDir = "/",
                    Source = SourceDirMappingEntry.MappingSource.Toolchain,
                }
            },
                PathStyle = _pathStyle ?? GDBPathStyle.CygwinCygdrive
            };
        }
        else
        {
            // Non-Cygwin toolchains default to Windows absolute paths, and absolute paths are
            // resolved against the $(ToolchainDir) macro.
            return new SourceDirMapping
            {
                PathStyle = _pathStyle ?? GDBPathStyle.WindowsAbsolutePaths,
                LocalDirForAbsolutePaths = "$(ToolchainDir)"
            };
        }
    }

    /// <summary>
    /// Returns a unchanged for a null or empty b, so an empty Cygwin root maps the toolchain
    /// directory itself.
    /// </summary>
    private static string CombinePath(string a, string b)
    {
        if (string.IsNullOrEmpty(b))
            return a;
        return System.IO.Path.Combine(a, b);
    }
}
