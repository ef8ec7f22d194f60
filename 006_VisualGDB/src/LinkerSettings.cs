/*
 * Pairs raw toolchain options (TargetCompilerOptions) with ProjectRecord entries named "Ld" or
 * "Gcc", and for the presets also a TargetPropertyPreset. Create turns linker inputs, library
 * search directories and library names into both forms. The two static presets add stack-usage
 * dumping and relocation-record output.
 */
using System.Collections.Generic;
using MeldeTia.Tools;

internal struct LinkerSettings
{
    public TargetCompilerOptions CompilerOptions;
    public ProjectRecord[] Items;
    public ToggleFlags ExtraOptions;
    public TargetPropertyPreset Flag;

    public static LinkerSettings Create(string[] linkerInputs, string[] librarySearchDirectories, string[] libraryNames)
    {
        LinkerSettings result = new LinkerSettings
        {
            CompilerOptions = new TargetCompilerOptions { LinkerInputs = linkerInputs, LibraryDirectories = librarySearchDirectories, Libraries = libraryNames }
        };

        List<ProjectRecord> records = new List<ProjectRecord>();
        // Each array gets a record only when DataExtensions.IsNullOrEmpty rejects it, so Items can
        // be empty, while CompilerOptions keeps the arrays as passed. Values are joined with ';',
        // e.g. {"a.o", "b.o"} gives "a.o;b.o".
        if (!DataExtensions.IsNullOrEmpty<string>(linkerInputs))
            records.Add(new ProjectRecord { Name = "Ld", Path = "AdditionalLinkerInputs", Version = string.Join(";", linkerInputs), Settings = VerificationMode.Mode0 });
        if (!DataExtensions.IsNullOrEmpty<string>(librarySearchDirectories))
            records.Add(new ProjectRecord { Name = "Ld", Path = "LibrarySearchDirectories", Version = string.Join(";", librarySearchDirectories), Settings = VerificationMode.Mode0 });
        if (!DataExtensions.IsNullOrEmpty<string>(libraryNames))
            records.Add(new ProjectRecord { Name = "Ld", Path = "AdditionalLibraryNames", Version = string.Join(";", libraryNames), Settings = VerificationMode.Mode0 });

        result.Items = records.ToArray();
        return result;
    }

    /// <summary>
    /// Adds -fstack-usage to the common flags, a Gcc DumpStackUsage record of "true" with Mode2,
    /// and a cc.dumpstack preset that is also applied to the BSP target.
    /// </summary>
    public static readonly LinkerSettings StackUsageSettings = new LinkerSettings
    {
        CompilerOptions = new TargetCompilerOptions { CommonFlags = "-fstack-usage" },
        Items = new ProjectRecord[] { new ProjectRecord { Name = "Gcc", Path = "DumpStackUsage", Version = "true", Settings = VerificationMode.Mode2 } },
        Flag = new TargetPropertyPreset("cc.dumpstack", true) { ApplyToBspTarget = true }
    };

    /// <summary>
    /// Passes -Wl,-q, which tells the GNU linker to keep relocation records in its output, together
    /// with a matching Ld record and an ld.relocs preset.
    /// </summary>
    public static readonly LinkerSettings RelocationSettings = new LinkerSettings
    {
        CompilerOptions = new TargetCompilerOptions { LdFlags = "-Wl,-q" },
        Items = new ProjectRecord[] { new ProjectRecord { Name = "Ld", Path = "ProduceRelocationRecords", Version = "true", Settings = VerificationMode.Mode2 } },
        Flag = new TargetPropertyPreset("ld.relocs", true)
    };
}
