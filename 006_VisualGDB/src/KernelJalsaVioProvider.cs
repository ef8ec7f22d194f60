/*
 * Turns a kernel build graph into a table of per-source-file compiler flags. `BuildCompilerFlags`
 * runs four steps in a fixed order. The first step collects a record per compiled C file, noting
 * absolute include directories and distinct argument sets. The second probes the compiler once per
 * argument set for implicit specs and include directories. The third downloads those directories
 * and the generated kernel headers when sources are local. The last applies the specs, maps every
 * path through `KernelSourcePaths` and fills the table. The specs must exist before the last step
 * reads them, and the probed include directories must be known before copying, so the order cannot
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using GalleRio.CppEngine;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.AdvancedProjectSubsystem;
using VisualGDB.Backend.NewToolchainEngine;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Wizard.Toolchains;
using ManagedLibSSH2.QuickSync;
using GCCArgumentsKey = VisualGDB.Backend.AdvancedProjectHelpers.ImplicitFlagCache.GCCArgumentsKey;

/// <summary>
/// Turns a kernel build graph into per-file jalsavio compiler flags, probing the compiler and
/// copying system and generated headers so those flags resolve locally.
/// </summary>
internal class KernelJalsaVioProvider
{
	/// <summary>
	/// Pairs a source path from the build graph with the flags parsed from its build command; the
	/// flags are edited in place by later steps.
	/// </summary>
	private class SourceFileRecord
	{
		public string FilePath;

		public ProjectCompilerFlags CompileOptions;

		public SourceFileRecord(string path, ProjectCompilerFlags flags)
		{
			FilePath = path;
			CompileOptions = flags;
		}
	}

	private readonly KernelReleaseProject Project;

	private readonly KernelSourcePaths PathMapper;

	private readonly ItemNode.ICodeModelProvider Snapshot;

	private readonly TargetController Services;

	/// <summary>
	/// Filters passed to every `ProjectCompilerFlags`; this field is null when the registry or
	/// language service is absent.
	/// </summary>
	private readonly CFLAGSFilters CFLAGSFilters = HostHelpers.AppServices.ProjectRegistry?.GetLanguageService()?.GetCFLAGSFilters();

	private readonly bool AppendSourcesFromSourceMachine;

	public KernelJalsaVioProvider(KernelReleaseProject selectedKernelRelease, KernelSourcePaths pathMapper, ItemNode.ICodeModelProvider snapshot, TargetController services, bool appendSourcesFromSourceMachine)
	{
		Project = selectedKernelRelease;
		AppendSourcesFromSourceMachine = appendSourcesFromSourceMachine;
		PathMapper = pathMapper;
		Snapshot = snapshot;
		Services = services;
	}

	/// <summary>
	/// `flagsForJalsaVio` receives one file's flags as a representative set: a file ending in
	/// `/printk.c` if one succeeds, otherwise the first file that succeeds. The cast throws if the
	/// snapshot is not a `CodeModelHolder`.
	/// </summary>
	public JalsaVioData.CompilerFlagsTable BuildCompilerFlags(IBuildTask reader, out CompilerFlagsForJalsaVio flagsForJalsaVio)
	{
		flagsForJalsaVio = null;
		BuildGraph rawCodeModel = ((ItemNode.CodeModelHolder)Snapshot).CodeModel ?? throw new Exception("Missing code model for kernel release");
		List<SourceFileRecord> files = new List<SourceFileRecord>();
		HashSet<string> systemHeaderDirectories = new HashSet<string>();
		Dictionary<GCCArgumentsKey, SyncProgress.GccSpecsEntry> gccArgsToSpecs = new Dictionary<GCCArgumentsKey, SyncProgress.GccSpecsEntry>();
		PrepareListOfSourceFiles(rawCodeModel, files, systemHeaderDirectories, gccArgsToSpecs);
		QueryGCCSpecs(reader, systemHeaderDirectories, gccArgsToSpecs);
		CopyGeneratedKernelHeadersIfNeeded(reader, systemHeaderDirectories);
		return BuildNewCppCodeModel(files, systemHeaderDirectories, gccArgsToSpecs, out flagsForJalsaVio);
	}

	private JalsaVioData.CompilerFlagsTable BuildNewCppCodeModel(List<SourceFileRecord> files, HashSet<string> systemHeaderDirectories, Dictionary<GCCArgumentsKey, SyncProgress.GccSpecsEntry> gccArgsToSpecs, out CompilerFlagsForJalsaVio flagsForJalsaVio)
	{
		flagsForJalsaVio = null;
		JalsaVioData.CompilerFlagsTable result = new JalsaVioData.CompilerFlagsTable();
		// A file is skipped when its bare file name matches a blacklisted name, and a null name
		// becomes an empty string.
		HashSet<string> blacklistedNames = LinuxKernelRules.CachedInstance.BlacklistedKernelSources.EnsureNotNull().Select((BlacklistedKernelSourceFile x) => x.Name ?? "").ToHashSet(null);
		using (CflagsParser.CompileRecordSet processedRecords = new CflagsParser.CompileRecordSet())
		{
			using (CflagsParser.FlagsCache flagsCache = new CflagsParser.FlagsCache(false))
			{
				foreach (SourceFileRecord file in files)
				{
					try
					{
						if (blacklistedNames.Contains(PathHelper.GetFileName(file.FilePath)))
						{
							Logger.Logger3.Log("Skipping " + file.FilePath + " due to global rules...");
							continue;
						}
						// Added per file, so every table entry carries the jalsavio macro.
						file.CompileOptions.GetPrimaryFlags().Macros.Add(new PreprocessorMacro { Key = "__DRAVIDOR_JALSAVIO__" });
						// `GetOrDefault` yields null for an unknown key, and `?.` then passes null
						// specs.
						file.CompileOptions.ApplyImplicitSpecs(gccArgsToSpecs.GetOrDefault(file.CompileOptions.CacheKey)?.GetSpecs());
						foreach (CflagsParser.CflagsParseResult parseResult in file.CompileOptions.ParseResults)
						{
							// A result already marked processed is not translated again; a second
							// `ResolvePath` would prefix the mapped path a second time.
							if (!processedRecords.IsAlreadyProcessed(parseResult))
							{
								TranslatePaths(parseResult, systemHeaderDirectories);
							}
						}
						string mappedPath = PathMapper.ResolvePath(file.FilePath);
						// The first success sets the representative flags, and any later
						// `printk.c` replaces them.
						if (flagsForJalsaVio == null || file.FilePath.EndsWith("/printk.c"))
						{
							flagsForJalsaVio = file.CompileOptions.BuildJalsaVioFlags(flagsCache, null);
						}
						result.Add(mappedPath, file.CompileOptions.BuildJalsaVioFlags(flagsCache, null));
					}
					catch (Exception ex)
					{
						Logger.Logger3.LogException(ex, "failed to process file record for " + file.FilePath);
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Returns a pack cache only when the release's runtime pack has a file table. A missing table
	/// or any exception yields null, and callers then work only with local files.
	/// </summary>
	private KernelPackCache CreatePostProcessingScopeIfNeeded()
	{
		try
		{
			if (KernelBinaryInspector.GetFileTableFromRuntimePack(Snapshot.KernelRelease) != null)
			{
				return new KernelPackCache(Snapshot.KernelRelease, (CacheOptions2)null);
			}
			return null;
		}
		catch
		{
		}
		return null;
	}

	/// <summary>
	/// With a pack cache, the headers also go into its sysroot section and autoconf.h is searched
	/// in its sources. Without one, both writers are null and files are only downloaded to disk.
	/// </summary>
	private void CopyGeneratedKernelHeadersIfNeeded(IBuildTask reader, HashSet<string> systemHeaderDirectories)
	{
		using (KernelPackCache scope = CreatePostProcessingScopeIfNeeded())
		{
			using (ArchiveReader2 cacheStream = scope?.OpenReader(ToolchainFlags.Sources))
			{
				using (PackSectionWriter sysrootDirectory = scope?.OpenSection(ToolchainFlags.Sysroot, IndexedStorageWriter.ObjectStorageOptions.All, "sysroot", null, false))
				{
					// `OpenSection` returns null when the pack already has a sysroot section, and
					// then nothing is copied or flushed.
					if (cacheStream != null && sysrootDirectory == null)
					{
						return;
					}
					if (systemHeaderDirectories.Count > 0 && PathMapper.IsLocal)
					{
						// Sorting puts a parent before its subdirectories, so only the earlier
						// entries need checking for nesting.
						string[] array = systemHeaderDirectories.Select(PathHelper.NormalizeSlashes).OrderBy((string x) => x).ToArray();
						string text = Path.Combine(Path.GetDirectoryName(Snapshot.KernelRelease.LocalSourceDirectory), "sysroot");
						for (int i = 0; i < array.Length; i++)
						{
							string text2 = array[i];
							if (!text2.StartsWith("/"))
							{
								continue;
							}
							bool flag = false;
							for (int num = i - 1; num >= 0; num--)
							{
								// The added `/` keeps `/usr/include2` from counting as inside
								// `/usr/include`. With `/usr/include` and `/usr/include/x` only
								// the first is downloaded, since it already covers the second.
								if (text2.StartsWith(array[num] + "/"))
								{
									flag = true;
									break;
								}
							}
							if (!flag)
							{
								if (reader != null)
								{
									reader.ReportTaskProgress("Caching " + text2 + "...");
								}
								string sourcePath = Path.Combine(text, text2.TrimStart('/'));
								Services.SyncDirectoryWithReporter(new DeploymentPlan
								{
									Source = SyncDirection.Download,
									Target = sourcePath,
									Destination = text2,
									OverwriteTrigger = QuickSyncOverwriteTrigger.Stat,
									Options = OverwriteMode.FollowLinks
								}, reader, null, sysrootDirectory);
							}
						}
					}
					if (PathMapper.IsLocal)
					{
						string absoluteOriginalSourceDirectory = Snapshot.KernelRelease.AbsoluteOriginalSourceDirectory;
						if (absoluteOriginalSourceDirectory != null)
						{
							string sourcePath2 = Path.Combine(Snapshot.KernelRelease.LocalSourceDirectory, "include\\generated");
							string matchingDirForAutoconfPath = PathHelper.SafeCombinePathDontCheckInboundSlashes(absoluteOriginalSourceDirectory, "include/generated");
							bool autoconfFound;
							// autoconf.h is looked up in the pack's sources when a pack is open,
							// otherwise in the local `include\generated` directory.
							if (cacheStream == null)
							{
								autoconfFound = File.Exists(Path.Combine(sourcePath2, "autoconf.h"));
							}
							else
							{
								autoconfFound = cacheStream.FindEntry("include/generated/autoconf.h", ArchiveReader2.SearchOptions.Default) != null;
							}
							// When sources must come from the source machine, a missing autoconf.h
							// is fatal. Otherwise the generated directory is downloaded only if
							// the remote tree has autoconf.h.
							if (!autoconfFound && AppendSourcesFromSourceMachine)
							{
								throw new Exception("Missing " + sourcePath2);
							}
							if (!autoconfFound && Services.PathExists(PathHelper.SafeCombinePathDontCheckInboundSlashes(matchingDirForAutoconfPath, "autoconf.h")))
							{
								Services.SyncDirectoryWithReporter(new DeploymentPlan
								{
									Source = SyncDirection.Download,
									Target = sourcePath2,
									Destination = matchingDirForAutoconfPath,
									OverwriteTrigger = QuickSyncOverwriteTrigger.Stat,
									Options = OverwriteMode.FollowLinks
								}, reader, null, null);
							}
						}
					}
					// Passing null clears the progress text set while caching.
					reader?.ReportTaskProgress(null);
				}
			}
			// Runs after the section writer and reader are disposed, so their data is complete
			// before the pack is flushed.
			scope?.Flush();
		}
	}

	private void QueryGCCSpecs(IBuildTask reader, HashSet<string> systemHeaderDirectories, Dictionary<GCCArgumentsKey, SyncProgress.GccSpecsEntry> gccArgsToSpecs)
	{
		ManagedToolchain toolchain = new ManagedToolchain(new CustomToolchain { Toolchain = new ToolchainDefinition(true) { GCC = Project.GCCBinary } }, new ToolchainSource.Other(null), HostFormatter.GetIdentity(Services?.RemoteSettings));
		// Iterates a copy because the loop body writes back into the same dictionary, and writing
		// into a dictionary while enumerating it throws.
		foreach (KeyValuePair<GCCArgumentsKey, SyncProgress.GccSpecsEntry> entry in gccArgsToSpecs.ToArray())
		{
			CompilerProbe probe = new CompilerProbe(Services, null, new BuildVariableResolver(), toolchain, new ToolFlags { COMMONFLAGS = entry.Key.Arguments }, Services?.TempDirectory, null, null, null, true);
			RawGCCSpecs specs = null;
			if (reader != null)
			{
				reader.AppendLogLine("Checking " + Project.GCCBinary + " " + entry.Key.Arguments + "...");
			}
			// Up to three attempts are made, and exceptions are swallowed. The language is `c++`
			// or `c` depending on whether the argument set is for C++.
			for (int attempt = 0; attempt < 3 && specs == null; attempt++)
			{
				try
				{
					specs = probe.ParseSpecs(entry.Key.IsCXX ? "c++" : "c");
				}
				catch
				{
				}
			}
			foreach (string dir in (specs?.RawIncludeDirs).EnsureNotNull())
			{
				systemHeaderDirectories.Add(dir);
			}
			// If every attempt fails, an empty spec set is stored, so the key never maps to null
			// afterwards.
			gccArgsToSpecs[entry.Key] = new SyncProgress.GccSpecsEntry(specs ?? new RawGCCSpecs());
		}
	}

	private void PrepareListOfSourceFiles(BuildGraph rawCodeModel, List<SourceFileRecord> files, HashSet<string> systemHeaderDirectories, Dictionary<GCCArgumentsKey, SyncProgress.GccSpecsEntry> gccArgsToSpecs)
	{
		using (CflagsParser.CompileContext context = new CflagsParser.CompileContext())
		{
			// Walks the rule of every input of every node, plus the snapshot's extra node. Null
			// rules are skipped, and assembly sources ending in `.S` or `.s` are skipped too.
			foreach (BuildGraph.BuildCommand command in rawCodeModel.Nodes.Values.AppendSlow(Snapshot.ExtraNode).SelectMany((BuildGraph.BuildNode n) => n.Inputs).Select((BuildGraph.BuildInput i) => i.Rule))
			{
				if (command == null || command.Input.FullPath.EndsWith(".S", StringComparison.InvariantCultureIgnoreCase))
				{
					continue;
				}
				ProjectCompilerFlags flags = new ProjectCompilerFlags(CFLAGSFilters);
				flags.ParseArguments(command.ArgumentSets, context, true);
				bool hasKconfig = false;
				string sourceDirectory = Snapshot.KernelRelease.AbsoluteOriginalSourceDirectory;
				foreach (CflagsParser.CflagsParseResult parseResult in flags.ParseResults)
				{
					for (int i = 0; i < parseResult.Entries.Count; i++)
					{
						string path = parseResult.Entries[i].Path;
						// With source directory `/k/linux`, `/k/linux/include` becomes `include`.
						// Other absolute paths are kept as they are and recorded as system header
						// directories.
						if (PathHelper.IsWithinDirectory(path, sourceDirectory, false))
						{
							CflagsParser.CflagsEntry entry = parseResult.Entries[i];
							entry.Path = entry.Path.Substring(sourceDirectory.Length + 1);
							parseResult.Entries[i] = entry;
						}
						else if (!PathHelper.IsRelativePath(path))
						{
							systemHeaderDirectories.Add(path);
						}
						// The check runs after the path was made relative, matching any forced
						// include ending in `/kconfig.h`.
						if (parseResult.Entries[i].Kind == CflagsParser.ArgumentKind.ForcedInclude && parseResult.Entries[i].Path.EndsWith("/kconfig.h"))
						{
							hasKconfig = true;
						}
					}
				}
				if (!hasKconfig)
				{
					// kconfig.h is forced in when absent so that config macros exist during
					// jalsavio parsing.
					flags.GetPrimaryFlags().Entries.Add(new CflagsParser.CflagsEntry { Kind = CflagsParser.ArgumentKind.ForcedInclude, Path = "include/linux/kconfig.h" });
				}
				// Registers the argument set with no specs yet. Files sharing arguments share one
				// key, so each distinct set is probed once.
				gccArgsToSpecs[flags.CacheKey] = null;
				files.Add(new SourceFileRecord(command.Input.FullPath, flags));
			}
		}
	}

	/// <summary>
	/// Maps each entry path through `PathMapper`. An entry whose mapping throws keeps its old path,
	/// and entries of the default kind become include directories.
	/// </summary>
	private void TranslatePaths(CflagsParser.CflagsParseResult parseResult, HashSet<string> systemHeaderDirectories)
	{
		if (parseResult == null)
		{
			return;
		}
		for (int i = 0; i < parseResult.Entries.Count; i++)
		{
			CflagsParser.CflagsEntry entry = parseResult.Entries[i];
			try
			{
				entry.Path = PathMapper.ResolvePath(entry.Path);
			}
			catch (Exception ex)
			{
				Logger.Logger3.LogException(ex, "failed to translate path: " + entry.Path);
			}
			if (entry.Kind == default(CflagsParser.ArgumentKind))
			{
				entry.Kind = CflagsParser.ArgumentKind.IncludeDirectory;
			}
			parseResult.Entries[i] = entry;
		}
	}
}
