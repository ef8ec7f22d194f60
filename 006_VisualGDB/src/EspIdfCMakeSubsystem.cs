/*
 * Adds ESP-IDF support on top of a generic CMake project. After CMake configures, it reads
 * project_description.json, the sdkconfig file and flasher_args.json from the build directory,
 * sorts the CMake targets into ESP-IDF components, the main component, custom components and
 * SPIFFS images, and builds the project tree from the result. BuildTargetModel must run first
 * because it sets ProjectModel, which the build, debug, naming and command methods read later.
 * IDF_PATH is saved next to the build outputs after a successful configure, and the build
 * directory is cleared when that saved path stops matching. The same class also supplies the
 * ESPPORT/ESPBAUD build environment, the flasher variables for debugging, the
 * menuconfig/monitor/flash commands and partition read/write through esptool.py.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using MeldeTia.Tools;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake;

internal partial class EspIdfCMakeSubsystem : ProjectBase, IFlagHolder
{
	/// <summary>
	/// IsTestBuild checks for this type, so selecting one of these configurations puts the
	/// subsystem into unit-test mode.
	/// </summary>
	private class NamedBuildConfiguration : BuildConfiguration
	{
		public NamedBuildConfiguration(ProjectBase b, string a) : base(b, ProjectBase.GetTestConfigurationName(a), null)
		{
		}
	}

	/// <summary>
	/// b1 holds the ESP-IDF settings that later code reads and writes: COM port, baud rate, main
	/// component name, enabled unit tests and the test-check suppression flag.
	/// </summary>
	public EspIdfCMakeSubsystem(ProjectHost a, VisualGDB.VisualGDBProjectSettings2 c, VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.ESPIDFSettings b) : base(a, c)
	{
		b1 = b;
		NodeFactory = new ProjectNodeFactory();
		v1 = true;
	}

	protected override CMakeEditManager CreateModel()
	{
		return new IdfComponentManager(this);
	}

	protected override IFileSource[] GetBuildConfigurations()
	{
		List<IFileSource> list = Enumerable.ToList(base.GetBuildConfigurations());
		// Test configurations are added only when the Admin feature flag is on.
		if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
		{
			// Each test configuration goes in at the index of its regular namesake, so it sits
			// just before it; if the title is not found, GetValueOrDefault gives 0 and it goes to
			// the front. With [Debug, Release], inserting the Release test entry at 1 gives
			// [Debug, TestRelease, Release].
			list.Insert(DataExtensions.IndexOf(list, (IFileSource q) => q.Title == "Release").GetValueOrDefault(), new NamedBuildConfiguration(this, "Release"));
			list.Insert(DataExtensions.IndexOf(list, (IFileSource q) => q.Title == "Debug").GetValueOrDefault(), new NamedBuildConfiguration(this, "Debug"));
		}
		return list.ToArray();
	}

	/// <summary>
	/// Throws if the file is missing; every caller in this class catches it and logs it, so a
	/// missing description leaves SDKConfigFile and ProjectDescription unset instead of failing the
	/// model.
	/// </summary>
	private static ESPIDFProjectDescription LoadProjectDescription(string a)
	{
		string text = Path.Combine(a, "project_description.json");
		if (!File.Exists(text))
		{
			throw new Exception(text + " doesn't exist.");
		}
		return (ESPIDFProjectDescription)JsonDeserializer.ReadValue(typeof(ESPIDFProjectDescription), JsonParser.Parse(File.ReadAllText(text)), false);
	}

	/// <summary>
	/// Compares the IDF_PATH now in the environment with the path SaveCachedProjectInfo wrote after
	/// the last successful configure. If the two differ (ignoring case), the whole build directory
	/// is cleared so that nothing built against the old ESP-IDF is reused.
	/// </summary>
	protected override void CheckIdfPathConsistency(BuildPaths b, ICommandOutput a)
	{
		base.CheckIdfPathConsistency(b, a);
		try
		{
			string path = Path.Combine(b.BuildDirectory, m);
			// Only the first IDF_PATH entry counts; when there are no environment variables the
			// result is null and no check runs.
			string text = b.EnvironmentVariables?.FirstOrDefault((BuildPaths.CMakeVariable kx) => kx.Name == "IDF_PATH")?.Value;
			if (text != null)
			{
				text = Path.GetFullPath(text);
			}
			if (text != null && File.Exists(path))
			{
				string text2 = File.ReadAllText(path).Trim();
				// A build directory path of five characters or fewer is never cleared, even when
				// the paths differ.
				if (StringComparer.InvariantCultureIgnoreCase.Compare(text, text2) != 0 && b.BuildDirectory.Length > 5)
				{
					a?.Write("ESP-IDF path changed from " + text2 + " to " + text + ". Deleting " + b.BuildDirectory + "...", false, null);
					ConfigurationProcess.ClearFolder(Path.GetFullPath(b.BuildDirectory), 5d);
				}
			}
		}
		catch (Exception ex)
		{
			// Errors are logged, not thrown, so a failed check never stops the configure step.
			Logger.Logger4.LogException(ex, "Failed to check the ESP-IDF project parameters consistency");
		}
	}

	/// <summary>
	/// Needs FlasherArgs and BuildDirectory from the model that BuildTargetModel parsed. If either
	/// is missing, the exception is logged and the base debug info is kept without the extra
	/// flasher variables.
	/// </summary>
	protected override void QueryEmbeddedDebugInfo(IDELevelProjectInfoForDebugging c, BuildConfiguration b, CMakeTargetItem a)
	{
		base.QueryEmbeddedDebugInfo(c, b, a);
		try
		{
			string cMakeBuildDir = ProjectModel?.BuildDirectory;
			if (cMakeBuildDir == null)
			{
				throw new Exception("Unable to determine CMake build directory");
			}
			ESPIDFFlasherArgs eSPIDFFlasherArgs = ProjectModel?.FlasherArgs ?? throw new Exception("Unknown flasher args");
			c.AdditionalEmbeddedVariables = EspIdfProjectSubsystem.BuildFlasherVariables(eSPIDFFlasherArgs, ActiveContext, cMakeBuildDir);
		}
		catch (Exception ex)
		{
			Logger.Logger4.LogException(ex, "Failed to query ESP-IDF-specific CMake info");
		}
	}

	public ManagedToolchain ManagedToolchain
	{
		get
		{
			return ActiveContext?.Toolchain2;
		}
	}

	protected override void ApplyProjectInfoForBuilding(IDELevelProjectInfoForBuilding b, BuildConfiguration a)
	{
		base.ApplyProjectInfoForBuilding(b, a);
		if (b.CMakeInfo != null)
		{
			b.CMakeInfo.ShowMemoryUsageOutput = true;
			// Each variable is passed only when its setting is non-empty, so with no COM port or
			// baud rate set the build environment gets no ESPPORT/ESPBAUD entries.
			b.CMakeInfo.ExtraBuildEnvironment = new ZalmeZa.Commands.ModifiedEnvirionment
			{
				Records = (from r in new ZalmeZa.Commands.ModifiedEnvirionment.Record[]
				{
					new ZalmeZa.Commands.ModifiedEnvirionment.Record("ESPPORT", b1.COMPort),
					new ZalmeZa.Commands.ModifiedEnvirionment.Record("ESPBAUD", b1.BaudRate)
				}
				where !string.IsNullOrEmpty(r.Value)
				select r).ToList()
			};
			VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo.ESPIDFExtension Extension = new VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo.ESPIDFExtension
			{
				SDKConfigFile = ProjectModel?.SDKConfigFile,
				ProjectDescription = ProjectModel?.ProjectDescription
			};
			b.CMakeInfo.Extension = Extension;
			if (IsTestBuild)
			{
				b.CMakeInfo.HasUnitTests = true;
				// Testable components are the targets that ParseProjectModel marked Disabled
				// because their source folder has the test subfolder. Targets with no source
				// directory give null and are dropped by WhereNotNullArray.
				Extension.TestableComponents = ProjectModel?.Components?.Where((ProjectModel.BuildTarget cq) => (cq.Host as ProjectState3)?.Mode == ProjectState3.ProjectMode.Disabled)
					.Select((ProjectModel.BuildTarget kx) => CreateTestableComponentInfo(kx))
					.WhereNotNullArray();
			}
		}
	}

	/// <summary>
	/// Example: source directory C:/proj/components/foo gives ComponentName "foo", and TestPath is
	/// that directory combined with d, made absolute.
	/// </summary>
	private VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo.ESPIDFExtension.TestableComponentInfo CreateTestableComponentInfo(ProjectModel.BuildTarget a)
	{
		string p1 = a?.SourceDirectory;
		if (p1 == null)
		{
			return null;
		}
		return new VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo.ESPIDFExtension.TestableComponentInfo
		{
			ComponentName = Path.GetFileName(p1),
			TestPath = Path.GetFullPath(Path.Combine(p1, d))
		};
	}

	/// <summary>
	/// Records IDF_PATH only when the configure ended in BuildState.Ready, so a failed run never
	/// replaces the path that CheckIdfPathConsistency compares against.
	/// </summary>
	protected override void SaveCachedProjectInfo(ProjectContext4 c, BuildPaths a, BuildState b)
	{
		base.SaveCachedProjectInfo(c, a, b);
		try
		{
			string text = a.EnvironmentVariables?.FirstOrDefault((BuildPaths.CMakeVariable kx) => kx.Name == "IDF_PATH")?.Value;
			if (text != null && a.BuildDirectory != null && b == BuildState.Ready)
			{
				File.WriteAllText(Path.Combine(a.BuildDirectory, m), Path.GetFullPath(text));
			}
		}
		catch (Exception ex)
		{
			Logger.Logger4.LogException(ex, "failed to save cached ESP-IDF CMake project info");
		}
	}

	public EspIdfCMakeProjectModel ProjectModel
	{
		get
		{
			return l;
		}
		private set
		{
			l = value;
		}
	}

	/// <summary>
	/// Creates the ProjectState3 on first use and replaces whatever else Host held, so later calls
	/// for the same target share one state object.
	/// </summary>
	private static ProjectState3 GetOrCreateState(ProjectModel.BuildTarget a)
	{
		if (a.Host is ProjectState3 result)
		{
			return result;
		}
		return (ProjectState3)(a.Host = new ProjectState3());
	}

	/// <summary>
	/// Parses the ESP-IDF model, publishes it through ProjectModel, and then builds the SPIFFS
	/// nodes. The existing root node is kept when it already matches the new model, which avoids
	/// rebuilding the tree. Any failure falls back to the base generic CMake model; ProjectModel
	/// keeps whatever was assigned before the failure.
	/// </summary>
	protected override CMakeTargetItem BuildTargetModel(ProjectModel c, bool b, BuildRequest2 d, BuildPaths a)
	{
		try
		{
			EspIdfCMakeProjectModel g = ParseProjectModel(c, d, a, b1);
			ProjectModel = g;
			PopulateSpiffsNodes(g);
			if ((RootNode as EspIdfMainTarget)?.MatchesSource(g) != true)
			{
				RootNode = new EspIdfMainTarget(this, g);
			}
			try
			{
				// The test project check runs only for test builds, once the status is final, and
				// only while b1 does not suppress it. CheckAndPatchProject writes that suppression
				// flag back into b1, and exceptions go to a dialog instead of aborting the model.
				if (IsTestBuild && ProjectModel != null && Status.IsFinal && !b1.SuppressTestPrerequisiteChecks)
				{
					UnitTestProjectPatcher.CheckAndPatchProject(this, out b1.SuppressTestPrerequisiteChecks);
				}
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
			(RootNode as EspIdfMainTarget)?.SetStatusImage(b);
			return (EspIdfMainTarget)RootNode;
		}
		catch (Exception ex2)
		{
			Logger.Logger4.LogException(ex2, "Failed to build ESP-IDF-specific CMake target model");
			return base.BuildTargetModel(c, b, d, a);
		}
	}

	/// <summary>
	/// For each SPIFFS image that has a build target, reads that target's "spiffs.source" property
	/// and adds a virtual node for that folder under the target's name. Errors on one image are
	/// ignored so the others still get nodes.
	/// </summary>
	private void PopulateSpiffsNodes(EspIdfCMakeProjectModel a)
	{
		foreach (ProjectSelection item in a.SpiffsImages.Values)
		{
			try
			{
				if (item.Project != null)
				{
					ConfigReader ns = ProjectModelCache.GetTargetPropertyList(item.Project);
					string text = ConfigValueParser.GetString(ns.GetProperty("spiffs.source", true));
					if (text != null)
					{
						string text2 = GetTargetName(item.Project, null, false);
						item.b = new SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.VirtualNode(new DebugContext(text2, ItemSortOrder.c).GetChild(text), null, item)
						{
							OverlayIcon = ProjectHost.ImageIndex.File_Generic
						};
					}
				}
			}
			catch
			{
			}
		}
		try
		{
			// All the created nodes are loaded in one batch; images without a node are skipped.
			new SourceFileCollector(RemoteFileSystem, ActiveContext).LoadItems(a.SpiffsImages.Values.Select((ProjectSelection sbp) => sbp.b).WhereNotNullArray());
		}
		catch
		{
		}
	}

	/// <summary>
	/// Throws when the file is missing; ParseProjectModel catches this and leaves FlasherArgs null,
	/// which QueryEmbeddedDebugInfo then reports.
	/// </summary>
	internal static ESPIDFFlasherArgs LoadFlasherArgs(string a)
	{
		string path = Path.Combine(a, "flasher_args.json");
		if (!File.Exists(path))
		{
			throw new Exception("Missing " + path);
		}
		return (ESPIDFFlasherArgs)JsonDeserializer.ReadValue(typeof(ESPIDFFlasherArgs), JsonParser.Parse(File.ReadAllText(path)), false);
	}

	/// <summary>
	/// Works in two passes over AllTargets. The first pass indexes targets by source directory,
	/// marks components that have a test subfolder, and collects SPIFFS targets. The second pass
	/// sorts each static library into a category. Throws if there is no EXECUTABLE target or no
	/// component outside ESP-IDF; BuildTargetModel turns both into the generic fallback.
	/// </summary>
	private static EspIdfCMakeProjectModel ParseProjectModel(ProjectModel d, BuildRequest2 a, BuildPaths b, VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.ESPIDFSettings c)
	{
		string a2 = b.EnvironmentVariables?.FirstOrDefault((BuildPaths.CMakeVariable x) => x.Name == "IDF_PATH")?.Value;
		if (a2 != null)
		{
			a2 = Path.GetFullPath(a2);
		}
		EspIdfCMakeProjectModel g = new EspIdfCMakeProjectModel
		{
			BuildDirectory = b.BuildDirectory,
			ProjectDirectory = b.SourceDirectory
		};
		g.EspIDFPath = a2;
		try
		{
			ESPIDFProjectDescription eSPIDFProjectDescription = LoadProjectDescription(b.BuildDirectory);
			string text = eSPIDFProjectDescription.config_file;
			// A relative config_file is resolved against the project source directory, not the
			// build directory.
			if (!Path.IsPathRooted(text))
			{
				text = Path.Combine(b.SourceDirectory, text);
			}
			g.SDKConfigFile = Path.GetFullPath(text);
			g.ProjectDescription = eSPIDFProjectDescription;
		}
		catch (Exception ex)
		{
			Logger.Logger4.LogException(ex, "failed to parse additional ESP-IDF project structures");
		}
		try
		{
			if (g.SDKConfigFile != null && File.Exists(g.SDKConfigFile))
			{
				KConfigWithValues kConfig = new KConfigWithValues(new object[0], KConfigSemantics.ESPIDF, g.SDKConfigFile, null, null, null);
				// IDF_CMAKE is added as a built-in value so that sdkconfig options depending on it
				// can be evaluated.
				kConfig.AddBuiltInValue("IDF_CMAKE", "1");
				g.SDKConfig = kConfig;
			}
		}
		catch (Exception ex2)
		{
			Logger.Logger4.LogException(ex2, "failed to parse " + g.SDKConfigFile);
		}
		g.MainTarget = d.AllTargets.FirstOrDefault((ProjectModel.BuildTarget cq) => cq.Info.type == "EXECUTABLE") ?? throw new Exception("Failed to locate the primary target of the ESP-IDF project");
		// Only a ComponentFileFilter request sets a custom-component filter; any other request
		// clears it.
		if (a is ComponentFileFilter ji3)
		{
			g.CustomComponents.Filter = ji3.Patterns;
		}
		else
		{
			g.CustomComponents.Filter = null;
		}
		// Keys are full source paths compared without case; when targets share a directory, the
		// last one wins. The second pass uses this to find the parent component of a test library.
		Dictionary<string, ProjectModel.BuildTarget> dictionary = new Dictionary<string, ProjectModel.BuildTarget>(StringComparer.InvariantCultureIgnoreCase);
		foreach (ProjectModel.BuildTarget c2 in d.AllTargets)
		{
			try
			{
				if (c2.SourceDirectory != null)
				{
					string text2 = Path.GetFullPath(c2.SourceDirectory);
					dictionary[text2] = c2;
					if (Directory.Exists(Path.Combine(text2, EspIdfCMakeSubsystem.d)))
					{
						GetOrCreateState(c2).Mode = ProjectState3.ProjectMode.Disabled;
						// The folder name is checked against the request's Paths, so a listed
						// component is flagged dirty.
						if (a is ComponentFileFilter ji2 && ji2.Paths?.Contains(Path.GetFileName(text2)) == true)
						{
							GetOrCreateState(c2).IsDirty = true;
						}
					}
				}
			}
			catch
			{
			}
			try
			{
				// The build regex and the program regex key into SpiffsImages by their first
				// capture group, so both targets for one image end up in the same entry, as
				// Project and Configuration.
				if (c2.Info.type == "UTILITY" && c2.Session?.RuleEntry?.definition.Name == "spiffs_target")
				{
					string name = c2.Info.name;
					RegexMatch match = RegularExpressionCollection.Instance.ESPIDF.SPIFFSBuildTarget.Match(name);
					if (match.Success)
					{
						g.SpiffsImages.GetOrInsertNew(match.Groups[1].a).Project = c2;
						continue;
					}
					match = RegularExpressionCollection.Instance.ESPIDF.SPIFFSProgramTarget.Match(name);
					if (match.Success)
					{
						g.SpiffsImages.GetOrInsertNew(match.Groups[1].a).Configuration = c2;
					}
				}
			}
			catch
			{
			}
		}
		try
		{
			g.FlasherArgs = LoadFlasherArgs(b.BuildDirectory);
		}
		catch (Exception ex3)
		{
			Logger.Logger4.LogException(ex3, "failed to parse flasher args");
		}
		foreach (ProjectModel.BuildTarget cq in d.AllTargets)
		{
			if (cq == g.MainTarget)
			{
				continue;
			}
			// Order of precedence for static libraries: a test library linked to its parent, then
			// a library under IDF_PATH, then the first library that matches the main component,
			// then a custom component. Targets of any other type go to OtherTargets.
			if (cq.Info.type == "STATIC_LIBRARY")
			{
				ProjectModel.BuildTarget value = null;
				bool flag;
				try
				{
					string p = cq.SourceDirectory;
					string text3 = ((p != null) ? Path.GetFullPath(p) : null);
					// Example: a library whose source folder is .../components/foo/<d> is looked
					// up by the parent path .../components/foo.
					if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(text3), EspIdfCMakeSubsystem.d) == 0)
					{
						dictionary.TryGetValue(Path.GetDirectoryName(text3), out value);
					}
					// If IDF_PATH or the source directory is null, this throws; the catch then
					// sets flag to false, so without IDF_PATH no library counts as part of
					// ESP-IDF.
					flag = text3.StartsWith(a2, StringComparison.InvariantCultureIgnoreCase);
				}
				catch (Exception ex4)
				{
					Logger.Logger4.LogException(ex4, "failed to determine target type for " + cq.Title);
					flag = false;
				}
				if (flag)
				{
					GetOrCreateState(cq).IsLoaded = true;
				}
				if (value != null)
				{
					// The link is recorded both ways, with the boolean marking which side is the
					// test library.
					GetOrCreateState(value).Attach(cq, false);
					GetOrCreateState(cq).Attach(value, true);
					continue;
				}
				if (flag)
				{
					g.IdfComponents.Add(cq);
					continue;
				}
				if (g.MainComponent == null && IsMainComponent(cq.Info, c))
				{
					g.MainComponent = cq;
					continue;
				}
				g.CustomComponents.Add(cq);
				continue;
			}
			g.OtherTargets.Add(cq);
		}
		if (g.MainComponent == null)
		{
			// With no name match, the first custom component is promoted to main and removed from
			// the custom list.
			if (g.CustomComponents.Items.Count > 0)
			{
				g.MainComponent = g.CustomComponents.Items[0];
				g.CustomComponents.Items.RemoveAt(0);
			}
			else
			{
				throw new Exception("Could not find any components outside the ESP-IDF folder");
			}
		}
		return g;
	}

	/// <summary>
	/// b is the flash offset and a is the length, both written as hex. Example: b=0x10000, a=0x1000
	/// gives "read_flash 0x10000 0x1000 "out.bin"". esptool runs in the chosen file's folder and is
	/// passed only the file name.
	/// </summary>
	public void ReadWritePartition(CommandId c, uint b, uint a)
	{
		CMakeBuildSubsystem fz = ActiveContext?.GetBuildSubsystemAs<CMakeBuildSubsystem>(false) ?? throw new Exception("Failed to locate CMake build subsystem");
		BuildPaths paths = fz.CreateInvocation(ActiveContext, OptionFlags.Build);
		string text = paths.EnvironmentVariables?.FirstOrDefault((BuildPaths.CMakeVariable kx) => kx.Name == "IDF_PATH")?.Value ?? throw new Exception("Unknown ESP-IDF location");
		string text2 = Path.Combine(text, "components\\esptool_py\\esptool\\esptool.py");
		if (!File.Exists(text2))
		{
			throw new Exception("Missing " + text2);
		}
		// The Python from the build invocation is preferred, and the configured Python is used
		// only when that is null.
		PythonEnvironment pw = paths.PythonEnvironment ?? PythonEnvironments.GetConfiguredPython() ?? throw new Exception("Missing Python");
		if (c == CommandId.ReadPartition)
		{
			SaveFileDialog saveFileDialog = new SaveFileDialog
			{
				Title = "Save Partition Contents",
				Filter = "Binary Files|*.bin"
			};
			if (saveFileDialog.ShowDialog() != true)
			{
				return;
			}
			ZalmeZa.Commands.CommandLineAction commandLineAction = pw.CreatePythonAction($"\"{text2}\" {EsptoolPortArguments} read_flash 0x{b:x} 0x{a:x} \"{Path.GetFileName(saveFileDialog.FileName)}\"", Path.GetDirectoryName(saveFileDialog.FileName), null);
			ProcessTaskRunner.RunCommandWithProgress(commandLineAction, "Reading memory", "Failed to read FLASH memory", null);
			MessageDialogs.ShowInfo("Partition contents saved to " + saveFileDialog.FileName);
		}
		else
		{
			OpenFileDialog openFileDialog = new OpenFileDialog
			{
				Title = "Program Partition from File",
				Filter = "Binary Files|*.bin"
			};
			if (openFileDialog.ShowDialog() != true)
			{
				return;
			}
			ZalmeZa.Commands.CommandLineAction commandLineAction2 = pw.CreatePythonAction($"\"{text2}\" {EsptoolPortArguments} write_flash 0x{b:x} \"{Path.GetFileName(openFileDialog.FileName)}\"", Path.GetDirectoryName(openFileDialog.FileName), null);
			ProcessTaskRunner.RunCommandWithProgress(commandLineAction2, "Programming memory", "Failed to program FLASH memory", null);
			MessageDialogs.ShowInfo("Partition contents programmed from " + openFileDialog.FileName);
		}
	}

	/// <summary>
	/// Each part starts with its own space, so the result is empty when neither setting is set.
	/// With COM3 and 115200 it is ' --port "COM3" --baud "115200"'.
	/// </summary>
	private string EsptoolPortArguments
	{
		get
		{
			StringBuilder stringBuilder = new StringBuilder();
			if (!b1.COMPort.IsNullOrEmpty())
			{
				stringBuilder.Append(" --port \"" + b1.COMPort + "\"");
			}
			if (!b1.BaudRate.IsNullOrEmpty())
			{
				stringBuilder.Append(" --baud \"" + b1.BaudRate + "\"");
			}
			return stringBuilder.ToString();
		}
	}

	private static bool IsMainComponent(VisualGDB.Core.CMakeClient.CMakeFileAPIModel.TargetBase b, VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.ESPIDFSettings a)
	{
		// A configured MainComponentName is the only rule applied when set; the default names are
		// checked only when it is empty.
		if (!string.IsNullOrEmpty(a.MainComponentName))
		{
			return b.name == a.MainComponentName;
		}
		return b.name == "main" || b.name == "idf_component_main" || b.nameOnDisk == "libmain.a";
	}

	/// <summary>
	/// Saves the name, persists the settings and asks for a reload, so ParseProjectModel sorts the
	/// targets again under the new rule.
	/// </summary>
	public void SetMainComponentName(string a)
	{
		b1.MainComponentName = a;
		RequestConfigurationFileUpdate();
		RaiseEvent(ProjectBase.ProjectEvent.Reload, 0);
	}

	public string ToGdbSourcePath(string n)
	{
		return ActiveContext.DirectoryMapping.LocalSourcePathToGDBSourcePath(n, ActiveContext.CommandTransformer, false);
	}

	public bool? GetCommandState(RegisterId a, CMakeTargetItem b)
	{
		switch (a)
		{
		// Program is available only when no particular target is selected.
		case RegisterId.Program:
			return b == null;
		case RegisterId.ESPIDF_EditConfig:
			if (new VisualGDB.WPF.Embedded.EspressifToolchainInfo(ActiveContext?.Toolchain2).UsesStandAloneTools)
			{
				return false;
			}
			return true;
		case RegisterId.ESPIDF_OpenCMakeLists:
			return true;
		case RegisterId.ESPIDF_Menuconfig:
		case RegisterId.ESPIDF_Monitor:
			return true;
		case RegisterId.EraseFlash:
			// EraseFlash needs device terminal settings and the Admin feature flag.
			return ProjectSettings2.DeviceTerminalSettings != null && FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false);
		default:
			return false;
		}
	}

	public void ExecuteCommand(RegisterId a, CMakeTargetItem b)
	{
		switch (a)
		{
		case RegisterId.ESPIDF_EditConfig:
		{
			EspIdfProjectSubsystem u = ActiveContext?.GetBackendAs<EspIdfProjectSubsystem>() ?? throw new Exception("Failed to locate ESP-IDF project subsystem");
			CMakeBuildSubsystem fz = ActiveContext?.GetBuildSubsystemAs<CMakeBuildSubsystem>(false) ?? throw new Exception("Failed to locate CMake build subsystem");
			u.CreateBuildInfo(ActiveContext, b1.IDFCheckout, "sdkconfig", ActiveContext.CommandTransformer.h_2(fz.Settings.BinaryDirectory), false, "").LaunchShell(null);
			break;
		}
		case RegisterId.ESPIDF_Menuconfig:
			RunBuild(CodeModel?.AllTargets?.FirstOrDefault((ProjectModel.BuildTarget q) => q.Info.name == "menuconfig") ?? throw new Exception("Failed to locate the 'menuconfig' target"), VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, false, false, true);
			break;
		case RegisterId.ESPIDF_Monitor:
			RunBuild(CodeModel?.AllTargets?.FirstOrDefault((ProjectModel.BuildTarget q) => q.Info.name == "monitor") ?? throw new Exception("Failed to locate the 'monitor' target"), VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, false, false, true);
			break;
		case RegisterId.Program:
			SetFlag(true);
			break;
		case RegisterId.ESPIDF_OpenCMakeLists:
			// Opens CMakeLists.txt of the selected target, or of the main component when nothing
			// is selected.
			FileLoader?.Select(GetFilePath((b?.Target2 ?? ProjectModel?.MainComponent)?.SourceDirectory + "/CMakeLists.txt").ToLocation(), false);
			break;
		case RegisterId.EraseFlash:
			ClearFlags();
			break;
		case RegisterId.OpenDeviceTerminal:
		case RegisterId.ESPIDF_Reserved:
			break;
		}
	}

	public override string GetTargetName(ProjectModel.BuildTarget c, string b = null, bool a = false)
	{
		// The main executable is shown under the main component's name, and an exception is thrown
		// if there is none.
		if (c == ProjectModel?.MainTarget)
		{
			c = ProjectModel.MainComponent ?? throw new Exception("Could not find main component for ESP-IDF project.");
		}
		return base.GetTargetName(c, b, a);
	}

	public void SetFlag(bool? a)
	{
		// The argument is ignored; this always runs the CMake "flash" target.
		RunBuild(CodeModel?.AllTargets?.FirstOrDefault((ProjectModel.BuildTarget q) => q.Info.name == "flash") ?? throw new Exception("Failed to locate the 'flash' target"), VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, false, true, false);
	}

	public override CMakeTargetItem[] Targets
	{
		get
		{
			// Each EspIdfMainTarget in the array from base.Targets is replaced by its main
			// component node.
			CMakeTargetItem[] array = base.Targets;
			for (int i = 0; i < array.Length; i++)
			{
				if (array[i] is EspIdfMainTarget gx)
				{
					array[i] = gx.MainComponentNode;
				}
			}
			return array;
		}
	}

	protected override bool CanBuildTarget(ProjectModel.BuildTarget a)
	{
		// The ESP-IDF executable target is never offered for direct building.
		if (a?.Info.type == "EXECUTABLE")
		{
			return false;
		}
		return base.CanBuildTarget(a);
	}

	public override bool IsTestBuild => SelectedConfiguration is NamedBuildConfiguration;

	public void SetEnabledUnitTests(ProjectModel.BuildTarget[] b, bool a)
	{
		// Components are identified by the last segment of their source directory.
		if (!UpdateEnabledUnitTests(b.ArraySelect((ProjectModel.BuildTarget q) => Path.GetFileName(q.SourceDirectory)), a))
		{
			MessageDialogs.ShowWarning("Could not find any test components to update");
			return;
		}
		RequestConfigurationFileUpdate();
		RaiseEvent(ProjectBase.ProjectEvent.Reload, 0);
	}

	public bool UpdateEnabledUnitTests(string[] a, bool b)
	{
		VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.ESPIDFSettings eSPIDFSettings = b1;
		// Returns true only when the count changed. Example: with [a,b], enabling [b,c] gives
		// [a,b,c], 2 to 3, so true; disabling [x] leaves the count at 2, so false.
		int num = eSPIDFSettings.EnabledUnitTests?.Length ?? 0;
		if (b)
		{
			eSPIDFSettings.EnabledUnitTests = eSPIDFSettings.EnabledUnitTests.EnsureNotNull().Concat(a).Distinct()
				.ToArray();
		}
		else
		{
			eSPIDFSettings.EnabledUnitTests = eSPIDFSettings.EnabledUnitTests.EnsureNotNull().Except(a).ToArray();
		}
		return num != eSPIDFSettings.EnabledUnitTests.Length;
	}

	/// <summary>
	/// The cast holds because CreateModel returns an IdfComponentManager.
	/// </summary>
	public IdfComponentManager ProjectModelCache => (IdfComponentManager)EditManager;

	internal IProjectNode2 CreateFileWatcher(PartitionTableInfo a)
	{
		// The item is kept in g so that DisposeFileWatcher can reload it after the base cleanup,
		// ignoring any errors.
		return g = new PartitionTableItem(this, a);
	}

	protected override void DisposeFileWatcher()
	{
		base.DisposeFileWatcher();
		try
		{
			g?.Reload();
		}
		catch
		{
		}
	}

	public partial struct ESPIDFFlasherArgs
	{
		/// <summary>flasher_args.json: flash offset -> image path relative to the build directory.</summary>
		public Dictionary<string, string> flash_files;
		/// <summary>flasher_args.json: the esptool write_flash options that precede the images.</summary>
		public string[] write_flash_args;

		public string GetCommandLine(string buildDir)
		{
			// For each flash_files entry this emits the offset and then the image path joined to
			// the build directory with forward slashes. Empty strings are dropped, and
			// write_flash_args are added at the end. Example: {"0x1000":"boot.bin"} with C:\b
			// gives "0x1000 C:/b/boot.bin" followed by the arguments.
			return string.Join(" ", flash_files.EnsureNotNull()
				.SelectMany((KeyValuePair<string, string> kv) => new string[]
				{
					kv.Key,
					string.IsNullOrEmpty(kv.Value) ? "" : PathHelper.Combine(buildDir.Replace('\\', '/'), kv.Value)
				})
				.Where((string s) => s != "")
				.Concat(write_flash_args.EnsureNotNull())
				.ToArray());
		}
	}
}
