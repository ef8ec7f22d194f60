/*
 * Builds embedded projects with make and adds embedded-specific steps around that build. The
 * descriptor checks that the configuration holds embedded settings and that the session is an
 * embedded project subsystem before it creates EmbeddedBuildSubsystem. That class supplies the
 * toolchain, property page, settings editor and linker script path. Its GetEnvironment configures
 * the MCU and returns an EmbeddedBuildInstance. That instance exports BSP_ROOT to make and
 * rewrites makefile paths into root variables. After a successful build it writes extra-memory
 * images and prints a memory report compared with the previous build's saved report.
 */
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using GalleRio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Common_GUI.WPF.Property_pages.Build;
using VisualGDBExtensibility;

namespace VisualGDB.Backend.Subsystems.Build
{
	[XmlType("com.visualgdb.build.embedded")]
	public class EmbeddedBuildSubsystemSettings : MakeBuildSubsystemSettings
	{
		/// <summary>
		/// Read by EmbeddedBuildInstance.Build: when true, a utilization report is printed after
		/// each successful build whose output path is known and does not end in ".a".
		/// </summary>
		public bool ShowMemoryUtilizationSummary = true;

		/// <summary>
		/// MemberwiseClone is shallow, so reference-typed fields inherited from the base settings
		/// are shared with the original.
		/// </summary>
		public EmbeddedBuildSubsystemSettings Clone()
		{
			return (EmbeddedBuildSubsystemSettings)MemberwiseClone();
		}
	}
}

class EmbeddedBuildSubsystemDescriptor : IRequestHandler, IValueConverter2
{
	public const string EmbeddedSubsystemId = "com.visualgdb.build.embedded";

	/// <summary>
	/// Both checks throw rather than fall back, because the build subsystem needs the embedded
	/// settings and the project subsystem's ToolchainInstance.
	/// </summary>
	public IBuildStepHost Resolve(ProjectInfo2 context, IRemoteSession session)
	{
		#pragma warning disable 618
		EmbeddedBuildSubsystemSettings settings = context.ProjectConfiguration.Build as EmbeddedBuildSubsystemSettings;
		#pragma warning restore 618
		if (settings == null)
			throw new Exception("Invalid VisualKernel settings - expected " + typeof (EmbeddedBuildSubsystemSettings).Name);

		EmbeddedProjectSubsystem p = session as EmbeddedProjectSubsystem;
		if (p == null)
			throw new Exception("Expected an embedded project subsystem");

		return new EmbeddedBuildSubsystem(context, settings, session, p.ToolchainInstance);
	}

	public string Name => EmbeddedSubsystemId;

	public Type[] SupportedTypes => new Type[] { typeof(EmbeddedBuildSubsystemSettings) };

	public Type TargetType => null;
	/// <summary>
	/// Whatever is passed in, the result is a new embedded settings object with default values;
	/// nothing is carried over.
	/// </summary>
	public object Convert(object settings)
	{
		return new EmbeddedBuildSubsystemSettings();
	}

	public EmbeddedMakeFileWriter CreateTargetBuildSettings(IProjectEditContext context, string projectDirectory, string projectName, BSPEngine.LoadedBSP.ConfiguredMCU mcuToUse,
		ProjectTargetType targetType, bool addStartupFiles, bool generateHWTestFramework, bool longPathVariables, string defaultMakefilePath = "Makefile")
	{
		// Static libraries get neither startup files nor the hardware test framework, whatever the
		// caller asked for.
		if (targetType == ProjectTargetType.StaticLibrary)
			generateHWTestFramework = addStartupFiles = false;

		// The generic makefile is written first; the returned writer uses the same directory and
		// makefile path.
		MakeBuildSubsystem.WriteMakefile(context, projectDirectory, projectName, targetType, defaultMakefilePath);
		return new EmbeddedMakeFileWriter(projectDirectory, defaultMakefilePath, mcuToUse, addStartupFiles, generateHWTestFramework, longPathVariables);
	}
}

class EmbeddedBuildSubsystem : MakeBuildInstance, IToolchainMapper, IBuildStepHost, IResourceHolder, IDisposable
{
	readonly EmbeddedProjectSubsystem ProjectSubsystem;

	readonly EmbeddedBuildSubsystemSettings BuildSettings;

	readonly ManagedToolchain Toolchain;

	public EmbeddedBuildSubsystem(ProjectInfo2 context, EmbeddedBuildSubsystemSettings settings, IRemoteSession session, ManagedToolchain tc) : base(context, settings, session)
	{
		ProjectSubsystem = session as EmbeddedProjectSubsystem;
		Toolchain = tc;
		if (ProjectSubsystem == null)
			throw new Exception("Embedded build subsystem can only be used with embedded projects!");
		BuildSettings = settings;
	}

	public EmbeddedProfile Profile => ProjectSubsystem.Profile;

	public override BSPEngine.ToolchainKey ToolchainKey => ProjectSubsystem.CurrentToolchainKey;

	public override BuildRunner GetEnvironment(ProjectContext4 context)
	{
		ConfigurationModel cfg = null;

		// Only a ProjectContext3 carries pending settings. Their model is passed to ConfigureMcu
		// when it is a ConfigurationModel; otherwise null is passed.
		if (context is ProjectContext3)
			cfg = ((ProjectContext3)context).PendingSettings.Model as ConfigurationModel;

		var mcu = ProjectSubsystem.ConfigureMcu(Profile.McuID, Profile.MCUProperties, cfg);
		return new EmbeddedBuildInstance(context, BuildSettings, mcu, this);
	}

	public override void Apply(IDataSink pages)
	{
		pages.Add(new EmbeddedMakeBuildPropertyPage.Stub());
	}

	public override IToolchainConfigurator CreateStep(ProjectContext4 context, IBuildContext2 project, object projectSubsystemSettings)
	{
		var sub = project as ConfigurationRefresher;
		if (sub == null)
			throw new Exception("Embedded build subsystem requires an embedded project");

		return new EmbeddedBuildSettingsEditor(context, this, BuildSettings, sub, projectSubsystemSettings as DeviceInfo);
	}

	#region IToolchainMapper implementation

	/// <summary>
	/// Only the new key is used; the configuration and the old key play no part in the switch.
	/// </summary>
	public void MapToolchains(IProjectConfiguration c, BSPEngine.ToolchainKey kOld, BSPEngine.ToolchainKey kNew)
	{
		ProjectSubsystem.ChangeToolchain(kNew);
	}

	#endregion

	/// <summary>
	/// Lookup order: a path from the base make instance wins. Otherwise the result is null when no
	/// MCU is configured, or else it comes from ResolveLinkerScript.
	/// </summary>
	public override string GetLinkerScriptPath(ProjectContext4 context)
	{
		string p = base.GetLinkerScriptPath(context);
		if (p != null)
			return p;

		var mcu = ProjectSubsystem.GetConfiguredMcu(context, null);
		if (mcu == null)
			return null;

		var dict = mcu.BuildSystemDictionary(HostHelpers.BspManager.Directories);
		return ResolveLinkerScript(Profile, context, mcu, dict);
	}

	/// <summary>
	/// Returns the profile's editable linker script combined with the project folder if one is set.
	/// Otherwise it returns the explicit linker script from the expanded tool flags, and failing
	/// that the implicit one.
	/// </summary>
	public static string ResolveLinkerScript(EmbeddedProfile profile, ProjectContext4 context, BSPEngine.LoadedBSP.ConfiguredMCU mcu, Dictionary<string, string> exports)
	{
		if (!string.IsNullOrEmpty(profile?.EditableLinkerScriptFile))
			return Path.Combine(context.ProjectFolder, profile.EditableLinkerScriptFile);

		var flags = mcu.ExpandToolFlags(exports, null);
		if (!string.IsNullOrEmpty(flags.LinkerScript))
			return flags.LinkerScript;

		return flags.ImplicitLinkerScript;
	}
}

class EmbeddedBuildInstance : MakeCommandRunner
{
	readonly EmbeddedBuildSubsystemSettings Settings;
	readonly EmbeddedBuildSubsystem Builder;
	BSPEngine.LoadedBSP.ConfiguredMCU BSP;

	/// <summary>
	/// Rewrites absolute makefile paths relative to make variables. BSP_ROOT covers the BSP
	/// directory in its given or full-path form, and EFP_BASE and TESTFW_BASE cover the two host
	/// roots. Returns null when no root matches.
	/// </summary>
	class BspPathSubstitutor : PathSubstituterBase
	{
		readonly string UNIXBSPDir, WindowsBSPDir, VGDBDir, UnixVGDBDir;

		public BspPathSubstitutor(string sourceDir, string bspDir) : base(sourceDir)
		{
			this.WindowsBSPDir = bspDir;
			if (!string.IsNullOrEmpty(bspDir))
				UNIXBSPDir = Path.GetFullPath(bspDir);
			VGDBDir = HostHelpers.BspManager.Directories.EFPBase;
			UnixVGDBDir = HostHelpers.TestFrameworksRoot;
		}

		public override bool PerformsPathSubstitution => !string.IsNullOrEmpty(WindowsBSPDir);

		public override string PerformPathSubstitution(string absolutePath)
		{
			if (string.IsNullOrEmpty(WindowsBSPDir) || string.IsNullOrEmpty(UNIXBSPDir) || absolutePath == null)
				return null;

			// Paths containing ".." are normalized first, so a path that walks up and back into a
			// root still matches that root's prefix.
			if (absolutePath.Contains(".."))
				absolutePath = Path.GetFullPath(absolutePath);

			// Prefixes are compared case-insensitively and tried in order, and the first match
			// wins. For example, with BSP directory C:\BSP, the path C:\BSP\inc\a.h becomes
			// $(BSP_ROOT)\inc\a.h.
			if (absolutePath.StartsWith(WindowsBSPDir, StringComparison.InvariantCultureIgnoreCase))
				return "$(BSP_ROOT)" + absolutePath.Substring(WindowsBSPDir.Length);

			if (absolutePath.StartsWith(UNIXBSPDir, StringComparison.InvariantCultureIgnoreCase))
				return "$(BSP_ROOT)" + absolutePath.Substring(UNIXBSPDir.Length);
			if (absolutePath.StartsWith(VGDBDir, StringComparison.InvariantCultureIgnoreCase))
				return "$(EFP_BASE)" + absolutePath.Substring(VGDBDir.Length);
			if (absolutePath.StartsWith(UnixVGDBDir, StringComparison.InvariantCultureIgnoreCase))
				return "$(TESTFW_BASE)" + absolutePath.Substring(UnixVGDBDir.Length);
			return null;
		}
	}

	public EmbeddedBuildInstance(ProjectContext4 ccf, EmbeddedBuildSubsystemSettings settings, BSPEngine.LoadedBSP.ConfiguredMCU bsp, EmbeddedBuildSubsystem parent) : base(ccf, settings)
	{
		Settings = settings;
		Builder = parent;
		BSP = bsp;
	}

	public override IMakeFileUpdater CreateMakefileUpdater(string makeFile)
	{
		// The substitutor's base directory is the makefile's directory, built from the project
		// directory and the makefile path relative to the source directory.
		string makefileDir = MakeBuildInstance.CombineMakefilePath(Services.ProjectDirectory, Settings.MakeFilePathRelativeToSourceDir, Services.CommandTransformer);
		return new BspPathSubstitutor(makefileDir, BSP?.BSP.Directory);
	}

	protected override void ApplyCommandOptions(CommandLineAction master, bool cleaning)
	{
		base.ApplyCommandOptions(master, cleaning);

		if (master == null)
			return;

		if (master.Environment == null)
			master.Environment = new ModifiedEnvirionment();

		if (BSP?.BSP?.Directory != null)
		{
			// Exported with forward slashes, and only when an MCU with a BSP directory is
			// configured.
			master.Environment.Records.Add(new ModifiedEnvirionment.Record("BSP_ROOT", BSP.BSP.Directory.Replace('\\','/')));
		}
	}

	/// <summary>
	/// Writes one .bin image for each extra memory that asks for one, made of every section with
	/// file contents whose address lies in that memory. The ELF read is `file`, or the stack usage
	/// database path when `file` is null. Output names take that path without its extension, plus a
	/// dash and the sanitized memory name. For example, out/app.elf with memory QSPI gives
	/// out/app-QSPI.bin.
	/// </summary>
	public static void ExportExtraMemories(ProjectContext4 c, string file, EmbeddedProfile profile)
	{
		using (var reader = new ObjectFile(file ?? c.StackUsageDatabasePath, null, null))
		{
			foreach (var def in profile.ExtraMemories.EnsureNotNull())
			{
				if (def.GenerateBinFile)
				{
					string resultFile = Path.ChangeExtension(c.StackUsageDatabasePath, "").TrimEnd('.') + "-" + PathUtils.SanitizeName(def.Name, PathUtils.NameKind.FileName) + ".bin";

					byte[] buffer = new byte[0];
					foreach (ObjectFile.ElfEncoding s in reader.Sections)
					{
						if (s.HasFileLocation && def.ContainsAddress(s.Address))
						{
							// Only a section's start address is tested against the memory; the
							// offset is counted from the memory's base address.
							int offset = (int)(s.Address - def.Address);
							// The buffer grows when a section extends past its current end; every
							// section's data is copied, so a lower section listed after a higher
							// one fills its part of the gap.
							if (offset + (long)s.Size > buffer.Length)
							{
								int oldLen = buffer.Length;
								Array.Resize(ref buffer, offset + (int)s.Size);
								// Gaps are filled with 0xFF. For example, sections at offset 0 (16
								// bytes) and offset 32 (8 bytes) give a 40-byte image with bytes
								// 16 to 31 set to 0xFF.
								for (int i = oldLen; i < offset; i++)
									buffer[i] = 0xFF;
							}

							using (var stream = reader.OpenSection(s.Name, true))
							{
								if (stream.Read(buffer, offset, (int)s.Size) != (int)s.Size)
									throw new Exception("Failed to extract the contents of " + s.Name);
							}
						}
					}

					// A memory that no section falls into produces no file.
					if (buffer.Length > 0)
					{
						c.WriteLine("Saving contents of " + def.Name + " to " + Path.GetFileName(resultFile), OutputLineType.Info);
						File.WriteAllBytes(resultFile, buffer);
					}
				}

			}
		}
	}

	public override bool Build(bool forceRebuild, EventWaitHandle stopEvent)
	{
		if (!base.Build(forceRebuild, stopEvent))
			return false;
		// Builds of static library outputs (".a"), and builds with no known output path, skip both
		// post-build steps.
		bool doNotCompile = Services.StackUsageDatabasePath?.EndsWith(".a", StringComparison.InvariantCultureIgnoreCase) ?? true;

		if (Builder.Profile?.ExtraMemories != null && !doNotCompile && Builder.Profile.ExtraMemories.Length > 0)
		{
			// A failure in either post-build step only logs a warning; the build still returns
			// true.
			try
			{
				ExportExtraMemories(Services, null, Builder.Profile);
			}
			catch (Exception ex)
			{
				Services.WriteLine("Could not export external memory contents: " + ex.Message, OutputLineType.Warning);
			}
		}

		if (Settings.ShowMemoryUtilizationSummary && !doNotCompile)
		{
			try
			{
				ReportMemoryUtilization(Services, Services.StackUsageDatabasePath);
			}
			catch (Exception ex)
			{
				Services.WriteLine("Could not calculate memory utilization: " + ex.Message, OutputLineType.Warning);
			}
		}

		return true;
	}

	/// <summary>
	/// Gets the report for `target` using the project's linker script info, with `scriptOverride`
	/// replacing its path when given. It loads the previous MemoryUtilizationReport.xml from the
	/// build directory before overwriting it, so each memory line can show the change since the
	/// last report.
	/// </summary>
	public static void ReportMemoryUtilization(ProjectContext4 ccf, string target, string scriptOverride = null)
	{
		var info = ccf.GetLinkerScriptInfo();
		if (scriptOverride != null)
			info.Path = scriptOverride;

		var report = ccf.GetMemoryUtilizationReport(target, info);
		if (report == null)
			throw new Exception("Unexpected empty utilization report");

		string reportPath = Path.Combine(ccf.BuildDirectory, "MemoryUtilizationReport.xml");
		MemoryUtilizationReport previous = null;
		if (File.Exists(reportPath))
		{
			// An unreadable old report is ignored, and lines are then printed without a
			// difference.
			try
			{
				previous = BSPEngine.XmlTools.LoadObject<MemoryUtilizationReport>(reportPath);
			}
			catch
			{
			}
		}
		try
		{
			// A failure to save is ignored as well; the next build then compares against whatever
			// file remains.
			BSPEngine.XmlTools.SaveObject(report, reportPath);
		}
		catch
		{
		}

		ccf.WriteLine("------------------- Memory utilization report -------------------", OutputLineType.Raw);
		if (report.Memories == null || report.Memories.Length == 0)
		{
			ccf.WriteLine("No memories found. Please check your MCU definition.", OutputLineType.Raw);
			return;
		}

		for (int i = 0; i < report.Memories.Length; i++)
		{
			string formattedDiff = null;

			if (previous?.Memories != null)
			{
				int matchedIndex = -1;
				// Memories are matched by name. The same index is tried first, then the whole
				// previous list is searched. A memory with no match gets no difference text.
				if (i < previous.Memories.Length && previous.Memories[i].MemoryName == report.Memories[i].MemoryName)
					matchedIndex = i;
				else
					matchedIndex = CollectionUtilities.IndexOfArray(previous.Memories, p => p.MemoryName == report.Memories[i].MemoryName);

				if (matchedIndex != -1)
				{
					formattedDiff = MemoryUtilizationReport.FormatDifference(report.Memories[i], previous.Memories[matchedIndex]);
				}
			}

			ccf.WriteLine(string.Format("Used {0}: {1}{2}", report.Memories[i].MemoryName, report.Memories[i].ToString(), formattedDiff),
				OutputLineType.Raw);
		}
	}
}
