/*
 * Embedded-specific editing layer over the generic CMake edit manager: it writes BSP, linker,
 * test-framework, framework and coverage settings into CMake target properties and statements,
 * then asks the project to reload its code model. Most public actions follow the same path: find
 * or create a property scope for a target (CreateScope or GetTargetPropertyList), change values
 * through ConfigValueParser or insert a statement through a loaded CMake parser, and finish with
 * project.ReloadCodeModel. Edits to stand-alone frameworks also rewrite the framework's EFP.xml
 * through UpdateFrameworkPackage and set pendingRefresh, which OnRefreshed turns into one extra
 * refresh once the current refresh ends. Several UI actions only run when the Admin feature flag
 * is on, and some wrap their work so that errors go to an error dialog instead of propagating.
 */
using BSPEngine;
using MeldeTia.Tools;
using System;
using System.Text;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using VisualGDB.Backend;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Embedded.CMake;
using VisualGDB.Backend.Embedded.CMake.Modifiers;
using VisualGDB.Backend.Subsystems;
using static VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo;
using VisualGDB.Backend.Subsystems.Embedded.Files;
using VisualGDB.Backend.Subsystems.Embedded.Outline;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.Subsystems.VisualStudio;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Embedded.Classic;
using VisualGDB.GUI.WPF;
using VisualGDB.TestEngine;

internal class EmbeddedTargetNode : CMakeEditManager
{
	/// <summary>
	/// Rule set rooted at the "embedded" folder under the CMake rules path with no parent set,
	/// unlike GetDefinitionSet, which chains the base definitions behind it.
	/// </summary>
	internal static readonly PropertyRuleSet EmbeddedRootLocation = new PropertyRuleSet(Path.Combine(PropertyRuleSet.CMakeRulesPath, "embedded"), null);

	/// <summary>
	/// Same project object as the one passed to the base class, kept in its embedded-specific type.
	/// </summary>
	private EmbeddedCMakeProject project;
	/// <summary>
	/// Set when framework source lists were changed and one refresh is already in progress;
	/// OnRefreshed clears it and starts one more refresh.
	/// </summary>
	private bool pendingRefresh;
	/// <summary>
	/// Parameters from the last BSP export dialog, passed back to the next dialog as its starting
	/// values.
	/// </summary>
	private BSPExportWindow.Parameters lastExportParameters;

	/// <summary>
	/// Marks any path inside the host executable's directory as non-editable; every other path gets
	/// the default flag, so the caller can fall through to other resolvers.
	/// </summary>
	public class EmbeddedPathResolver : IPackageResolver
	{
		public static readonly EmbeddedPathResolver Instance2 = new EmbeddedPathResolver();

		public NonEditableFlag ResolvePackage(string path)
		{
			if (PathUtils.IsPathInside(path, Path.GetDirectoryName(HostHelpers.ExecutablePath)))
				return new NonEditableFlag { IsNonEditable = true };
			else
				return default(NonEditableFlag);
		}
	}

	/// <summary>
	/// The project is stored here as well as passed to the base class, so embedded members stay
	/// reachable without casting.
	/// </summary>
	public EmbeddedTargetNode(EmbeddedCMakeProject project) : base(project)
	{
		this.project = project;
	}

	/// <summary>
	/// Puts the embedded rule folder in front of the base definitions, so embedded properties are
	/// found first and other names fall back to the base set.
	/// </summary>
	protected override PropertyRuleSet GetDefinitionSet()
	{
		return new PropertyRuleSet(Path.Combine(PropertyRuleSet.CMakeRulesPath, "embedded"), base.GetDefinitionSet());
	}

	/// <summary>
	/// Searches targets in two ways: a match on the reference's Name returns at once, before the
	/// kind filter runs; otherwise a target is a candidate only if its rule kind equals kind or
	/// alternativeKind (when kind is non-null) and its definition has the same file and line as the
	/// reference. When several candidates match by location, the last one in project.Targets wins.
	/// Targets with no session can match only by name.
	/// </summary>
	private CMakeTargetItem FindTarget(CMakeTargetReference reference, string kind, string alternativeKind = null)
	{
		CMakeTargetItem result = null;
		foreach (CMakeTargetItem item in project.Targets)
		{
			if (reference.Name != null && item.Target2.Info.name == reference.Name)
				return item;
			var command = item.Target2.Session;
			if (command != null)
			{
				if (kind != null && !((command.RuleEntry?.definition.Name == kind) || (command.RuleEntry?.definition.Name == alternativeKind)))
					continue;

				if (command.Definition.Target.LineNumber == reference.Location.LineNumber && PathUtils.ArePathsEqual(command.Definition.Target.RawFilePath, reference.Location.RawFilePath))
					result = item;
			}
		}
		return result;
	}

	/// <summary>
	/// Writes an edited embedded profile back into CMake: BSP properties go to the BSP target,
	/// while the linker script, memory list and test settings go to the startup target. If there is
	/// no startup target, those target-level settings are skipped and null is returned.
	/// </summary>
	public CMakeTargetItem CommitEmbeddedProfile(EmbeddedProfile profile)
	{
		var cmakeProfile = profile as CMakeEmbeddedProfile ?? throw new Exception("Cannot commit embedded profile that was not derived from CMake");
		// The BSP may be declared as either a "bsp" or a "standalone_bsp" rule, so both kinds are
		// accepted when matching by location.
		var bspTarget = FindTarget(cmakeProfile.BSPReference, "bsp", "standalone_bsp") ?? throw new Exception($"No BSP target matches {cmakeProfile.BSPReference.Location.RawFilePath}:{cmakeProfile.BSPReference.Location.LineNumber}");
		var bspScope = CreateScope(bspTarget, null);
		BspCMakeImporter.WriteBspProperties(bspScope, profile, project.CMakeProjectRoot.ToLocation().Path, LoadCMakeFile, null);
		var mainTarget = project.GetStartupTarget(false);

		var config = mainTarget == null ? null : CreateScope(mainTarget, null);
		// An empty editable linker script leaves ld.script as it is instead of clearing it.
		if (!string.IsNullOrEmpty(profile.EditableLinkerScriptFile) && config != null)
			ConfigValueParser.SetString(config.GetProperty("ld.script", true), profile.EditableLinkerScriptFile);

		if (config != null)
			ConfigValueParser.SetString(config.GetProperty("target.memlist_file", true), cmakeProfile.MemoryListFile);

		// Extra memories are saved to a file only when there is a memory list file, because
		// GetExtraMemoryPath is derived from that profile.
		if (profile.ExtraMemories != null && cmakeProfile.MemoryListFile != null)
			XmlTools.SaveObject(cmakeProfile.ExtraMemories, BspCMakeImporter.GetExtraMemoryPath(cmakeProfile), new Type[0]);

		// No test framework ID means tests.enable is set to false and the existing fwref
		// properties are left as they are.
		if (profile.TestFrameworkID == null)
		{
			if (config != null) ConfigValueParser.SetBool(config.GetProperty("tests.enable", true), false);
		}
		else
		{
			if (config != null)
				ConfigValueParser.SetBool(config.GetProperty("tests.enable", true), true);
			// The framework reference goes to a separate test-framework target when the profile
			// names one and it can be found; otherwise it is written to the main target's scope.
			var testConfig = config;
			if (cmakeProfile.TestReference.IsValid)
			{
				var testTarget = FindTarget(cmakeProfile.TestReference, "testfw", null);
				if (testTarget != null)
					testConfig = CreateScope(testTarget, null);
			}
			if (testConfig != null)
				using (testConfig.StartBlockEdit())
				{
					ConfigValueParser.SetString(testConfig.GetProperty("tests.fwref.id", true), profile.TestFrameworkID);
					ConfigValueParser.SetList(testConfig.GetProperty("tests.fwref.configuration", true), BspCMakeImporter.FlattenProperties(profile.TestFrameworkProperties));
				}
		}
		return mainTarget;
	}

	/// <summary>
	/// The editor callback gets the freshly loaded profile and MCU and can return false to cancel;
	/// in that case nothing is committed and the code model is not reloaded.
	/// </summary>
	public void UpdateEmbeddedProfile(ProjectModel.BuildTarget target, Func<EmbeddedProfile, BSPEngine.LoadedBSP.ConfiguredMCU, bool> editor)
	{
		LoadProfile(target, out var profile, out var mcu);
		if (!editor(profile, mcu))
			return;
		CommitEmbeddedProfile(profile);
		project.ReloadCodeModel(false);
	}

	/// <summary>
	/// Builds the profile from this target's reference alone (the first and third references are
	/// left default) and resolves the MCU against the target's BSP toolchain, using the directory
	/// of the target's CMake file as the base. Throws if the target's host has no toolchain.
	/// </summary>
	private static void LoadProfile(ProjectModel.BuildTarget target, out VisualGDB.Backend.Subsystems.Project.EmbeddedProfile profile, out BSPEngine.LoadedBSP.ConfiguredMCU mcu)
	{
		var reference = new CMakeTargetReference(target);
		profile = BspCMakeImporter.BuildBspProfile(default(CMakeTargetReference), reference, default(CMakeTargetReference));
		var toolchain = (target.Host as ProjectConfigurations.LoadedConfiguration)?.Toolchain?.BSPToolchain ?? throw new Exception("Missing toolchain object");
		mcu = EmbeddedProjectSubsystem.CreateConfiguredMcu(toolchain, null, profile, Path.GetDirectoryName(reference.Location.RawFilePath), null, DeploymentStage.e);
	}

	public ConfigReader GetBspConfig(CMakeTargetItem target) { return CreateScope(target, null); }

	/// <summary>
	/// Writes a loose property bag in one block edit: bool values are stored as booleans, and any
	/// other value as its ToString text, so a null value passes null. A null dictionary is a no-op.
	/// </summary>
	public void ApplyTargetProperties(CMakeTargetItem target, Dictionary<string, object> properties)
	{
		if (properties == null)
			return;
		var config = GetBspConfig(target);
		using (config.StartBlockEdit())
		{
			foreach (var pair in properties)
			{
				var entry = config.GetProperty(pair.Key, true);
				var value = pair.Value;
				if (value is bool)
				{
					var flag = (bool)value;
					ConfigValueParser.SetBool(entry, flag);
				}
				else
					ConfigValueParser.SetString(entry, pair.Value?.ToString());
			}
		}
	}

	/// <summary>
	/// Paths inside the host executable's directory are reported as non-editable without consulting
	/// the base resolver.
	/// </summary>
	public override NonEditableFlag ResolvePackage(string path)
	{
		NonEditableFlag result = EmbeddedPathResolver.Instance2.ResolvePackage(path);
		if (result.IsNonEditable)
			return result;
		return base.ResolvePackage(path);
	}

	/// <summary>
	/// When the settings ask for it, the linker settings are redirected from the selected target to
	/// the BSP target that owns its configuration. Throws if the host has no owner.
	/// </summary>
	public override void ApplyLinkerSettings(ProjectModel.BuildTarget target, LinkerSettings settings)
	{
		if (settings.Flag?.ApplyToBspTarget ?? false)
		{
			target = (target.Host as ProjectConfigurations.ConfigurationBase)?.ConfigOwner ?? throw new Exception($"Could not find a BSP target for {target.Info?.name}");
		}
		base.ApplyLinkerSettings(target, settings);
	}

	/// <summary>
	/// Adjusts the base keywords for non-GCC toolchains. ARMCC yields ARMCC without GCC, ARMClang
	/// yields ARMCLANG and keeps GCC (removed, then added back), and IAR yields IAR without GCC.
	/// With the default subtype the set is left untouched. A GNU target ID beginning with "arm-",
	/// such as arm-none-eabi, also adds ARM.
	/// </summary>
	protected override HashSet<string> GetTargetTypeKeywords(ProjectModel.BuildTarget target)
	{
		var keywords = base.GetTargetTypeKeywords(target);
		var subtype = project.ToolchainSubtype;
		if (subtype != default(ToolchainSubtype))
		{
			keywords.Remove("GCC");
			switch (subtype)
			{
				case ToolchainSubtype.ARMCC:
					keywords.Add("ARMCC");
					break;
				case ToolchainSubtype.ARMClang:
					keywords.Add("ARMCLANG");
					keywords.Add("GCC");
					break;
				case ToolchainSubtype.IAR:
					keywords.Add("IAR");
					break;
			}
		}
		if (project.GnuTargetId?.StartsWith("arm-") ?? false)
			keywords.Add("ARM");
		return keywords;
	}

	/// <summary>
	/// Note the inverted argument: included=false means the platform should appear in
	/// target.excluded_platforms. The platform defaults to the selected configuration's
	/// description, and a target type without that property throws.
	/// </summary>
	public void SetPlatformExcluded(ProjectModel.BuildTarget target, bool included, string platform = null)
	{
		var config = GetTargetPropertyList(target);
		var platformName = platform ?? project.SelectedConfiguration?.Description ?? throw new Exception("Could not determine the active platform name");
		ArgumentModel.ICommandSet excludedPlatforms = config.GetProperty("target.excluded_platforms", false) as ArgumentModel.ICommandSet ?? throw new Exception("This target type does not support per-platform flags.");
		var isExcluded = ConfigValueParser.GetList(excludedPlatforms).Contains(platformName);
		var shouldBeExcluded = !included;
		// If the current state already matches the wanted one, nothing is edited and the code
		// model is not reloaded.
		if (isExcluded != shouldBeExcluded)
		{
			if (shouldBeExcluded)
				excludedPlatforms.Find(null, ExecutionMode.Parallel, platformName);
			else
				foreach (var entry in excludedPlatforms.Commands)
					if (entry.Title == platformName)
					{
						excludedPlatforms.Contains(entry);
						break;
					}
			project.ReloadCodeModel(false);
		}
	}

	/// <summary>
	/// Sorts the incoming references into BSPs, test frameworks and the rest, sets their icons and
	/// hints, and replaces the list with an EditableTargetList. This gives ApplyReferenceChanges
	/// and OnReferenceListChanged access to the BSP and test groups separately.
	/// </summary>
	protected override void PopulateReferenceList(ProjectModel.BuildTarget target, ref CMakeEditManager.ReferenceEditList list)
	{
		var bspReferences = new List<CMakeEditManager.EditableTargetReference>();
		var testFrameworkReferences = new List<CMakeEditManager.EditableTargetReference>();
		var otherReferences = new List<CMakeEditManager.EditableTargetReference>();
		foreach (var reference in list.References)
		{
			var host = (reference.Tag as ProjectModel.BuildTarget)?.Host;
			// Test configurations are checked before loaded (BSP) configurations, so the order of
			// these type tests decides which group a host falls into.
			if (host is ProjectConfigurations.TestConfiguration testFramework)
			{
				testFrameworkReferences.Add(reference);
				reference.Icon = CMakeEditManager.ProjectReferenceIcon.TestFramework;
				reference.UsesSpecialSyntax = reference.IsEditable = true;
				reference.PathHint = $" ({testFramework.TestFramework?.Name})";
			}
			else if (host is ProjectConfigurations.LoadedConfiguration bsp)
			{
				bspReferences.Add(reference);
				reference.Icon = CMakeEditManager.ProjectReferenceIcon.BSP;
				reference.UsesSpecialSyntax = reference.IsEditable = true;
				reference.PathHint = $" ({bsp.DisplayName})";
			}
			else if (host is ProjectConfigurations.EmbeddedConfiguration framework)
			{
				// Embedded frameworks other than stand-alone EFPs are left out of the rebuilt list
				// entirely.
				if (framework.FrameworkType != EmbeddedFrameworkType.StandaloneEFP)
					continue;
				reference.Icon = CMakeEditManager.ProjectReferenceIcon.StandAloneFramework;
				reference.PathHint = $" ({framework.FrameworkPath})";
				otherReferences.Add(reference);
			}
			else
				otherReferences.Add(reference);
		}
		// The combined list puts BSPs first, then test frameworks, then the others, keeping the
		// original order within each group.
		list = new EditableTargetList
		{
			References = bspReferences.Concat(testFrameworkReferences).Concat(otherReferences).ToArray(),
			BspReferences = bspReferences,
			TestFrameworkReferences = testFrameworkReferences
		};
	}

	protected override void ApplyReferenceChanges(ProjectModel.BuildTarget target, CMakeEditManager.EditableTarget editable, CMakeEditManager.TargetEditSettings settings, CMakeEditManager.TargetReferenceSet references, CMakeEditManager.ReferenceEditList list, ref bool changed)
	{
		// Validation runs first, so an invalid BSP or test selection throws before any property is
		// written.
		OnReferenceListChanged(list);
		if (list is EditableTargetList ex)
		{
			var changedBsp = ex.BspReferences.FirstOrDefault(r => r.HasChanged);
			if (changedBsp != null)
			{
				// Only the BSP's name is stored; a BSP named "BSP" is written as an empty alias,
				// while "MyBsp" is written as "MyBsp".
				var newBsp = ex.BspReferences.SingleOrDefault(r => r.IsSelected)?.Tag as ProjectModel.BuildTarget ?? throw new Exception("Failed to locate new BSP");
				var bspName = newBsp.Info.name;
				ConfigValueParser.SetString(editable.Properties.GetProperty("bsp.alias", true), bspName == "BSP" ? "" : bspName);
				changed = true;
			}
			if (ex.TestFrameworkReferences.FirstOrDefault(r => r.HasChanged) != null)
			{
				// When no test framework is selected the name is null. That clears tests.enable
				// for file-configured targets and passes null as the alias. The name "TESTFW"
				// becomes an empty alias, following the same rule as "BSP".
				var testFrameworkName = (ex.TestFrameworkReferences.SingleOrDefault(r => r.IsSelected)?.Tag as ProjectModel.BuildTarget)?.Info?.name;
				if (target.Host is ProjectConfigurations.FileConfiguration2)
					ConfigValueParser.SetBool(editable.Properties.GetProperty("tests.enable", true), testFrameworkName != null);
				ConfigValueParser.SetString(editable.Properties.GetProperty("tests.alias", true), testFrameworkName == "TESTFW" ? "" : testFrameworkName);
				changed = true;
			}
		}
		base.ApplyReferenceChanges(target, editable, settings, references, list, ref changed);
	}

	/// <summary>
	/// Checks a group only if one of its references changed: a changed BSP group must end with
	/// exactly one selected BSP, and a changed test group with at most one selected framework.
	/// </summary>
	protected override void OnReferenceListChanged(CMakeEditManager.ReferenceEditList list)
	{
		base.OnReferenceListChanged(list);
		if (list is EditableTargetList ex)
		{
			if (ex.BspReferences.FirstOrDefault(r => r.HasChanged) != null)
				if (ex.BspReferences.Count(r => r.IsSelected) != 1)
					throw new Exception("Embedded projects must reference exactly 1 BSP");
			if (ex.TestFrameworkReferences.FirstOrDefault(r => r.HasChanged) != null)
				if (ex.TestFrameworkReferences.Count(r => r.IsSelected) > 1)
					throw new Exception("Embedded projects cannot reference more than 1 test framework");
		}
	}

	/// <summary>
	/// Runs the stand-alone framework dialog and, unless it is cancelled, inserts an
	/// import_framework statement into the startup target's CMake file, or into CMakeLists.txt at
	/// the project root when there is no startup target. It then commits the updated profile and
	/// reloads.
	/// </summary>
	public void ImportStandaloneFramework(ProjectModel.BuildTarget target, ProjectConfigurations.EmbeddedConfiguration framework)
	{
		if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
			return;
		var mainTarget = project.GetStartupTarget(false)?.Target2;
		var cmakeFile = mainTarget?.Session?.Source.FilePath;
		if (cmakeFile == null)
			cmakeFile = Path.Combine(project.CMakeProjectRoot.DisplayPath, "CMakeLists.txt");
		LoadProfile(framework.ConfigOwner, out var profile, out var mcu);
		var summary = StandaloneFrameworkWindow.Run(mcu, framework.ToolchainName, Path.GetDirectoryName(cmakeFile));
		if (summary.Location == null)
			return;

		var parser = LoadCMakeFile(cmakeFile) ?? throw new Exception($"Failed to start editing {cmakeFile}. Try saving all files.");
		ArgumentSource insertionPoint = null;
		if (mainTarget != null)
			if (mainTarget.Session?.Source.FilePath != null)
				insertionPoint = parser.GetStatement(mainTarget.Session.Source.Line - 1);

		// Example: library "Foo" at C:\p\libs\foo with the CMake file in C:\p gives NAME Foo PATH
		// libs/foo. The path is relative and uses forward slashes whatever the host separator.
		var args = new List<string> { "NAME", summary.LibraryName, "PATH", PathUtils.GetRelativePath(Path.GetDirectoryName(cmakeFile), summary.Location, false).Replace('\\', '/') };
		// BSP_ALIAS is added only for BSPs not named "BSP", the same default name that
		// ApplyReferenceChanges writes as an empty alias.
		if (framework.ConfigOwner.Info.name != "BSP")
		{
			args.Add("BSP_ALIAS");
			args.Add(framework.ConfigOwner.Info.name);
		}
		foreach (KeyValuePair<string, string> pair in summary.Configuration.EnsureNotNull<KeyValuePair<string, string>>())
			args.Add(pair.Key + "=" + pair.Value);

		parser.InsertStatement(insertionPoint != null ? ExecutionMode.Sequential : ExecutionMode.Parallel, insertionPoint, new QueryDefinition("import_framework", args.ToArray()), out int _);
		// Removes the imported framework's ID and class ID from the profile's referenced
		// frameworks before the profile is committed back to the BSP target.
		profile.ReferencedFrameworks = profile.ReferencedFrameworks?.Except(new[] { summary.Framework.ID ?? "", summary.Framework.ClassID ?? "" }).ToArray();

		CommitEmbeddedProfile(profile);

		// When the dialog asked for a reference, the library name is passed to the startup
		// target's first reference property.
		if (mainTarget != null && summary.Reference)
			GetTargetReferences(mainTarget).Properties[0].Find(null, ExecutionMode.Parallel, summary.LibraryName);
		project.ReloadCodeModel(false);
	}

	/// <summary>
	/// Points the project's embedded extension at this BSP target, then runs MakeStandalone inside
	/// a project context that is disposed afterwards. Any exception, including a missing extension,
	/// is shown in an error dialog instead of being thrown.
	/// </summary>
	public void ConvertToStandaloneProject(ProjectModel.BuildTarget target)
	{
		try
		{
			if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
				return;
			var parameters = StandaloneProjectConversionWindow.Run(target.Info.name);
			var projectInfo = project.GetProjectInfoForPropertyEditing(null);

			(projectInfo.CMakeInfo?.Extension as EmbeddedCMakeExtension ?? throw new Exception("Failed to locate target extension")).BSPReference = new CMakeTargetReference(target ?? throw new Exception("Missing BSP target"));
			using (ProjectContext3 context = new ProjectContext3(project.ProjectSettings2, null, projectInfo, false, null, DeploymentStage.c, null))
				(context.BuildContext as ConfigurationRefresher).MakeStandalone(null, parameters.CopyFiles, parameters.BSPSubdirectory, project);
			project.ReloadCodeModel(false);
		}
		catch (Exception ex)
		{
			MessageDialogs.ReportUnhandled(ex, true);
		}
	}

	/// <summary>
	/// Copies a BSP or test framework into a folder next to the project root (default ..\BSP or
	/// ..\TestFW) with a cancellable progress window. It then records the copy's path, relative to
	/// the project root with forward slashes, in bsp.explicit_path or tests.fwref.explicit_path.
	/// </summary>
	public void CopyBspOrTestFramework(ProjectModel.BuildTarget target)
	{
		try
		{
			if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
				return;
			ProjectConfigurations.LoadedConfiguration bspConfig = target.Host as ProjectConfigurations.LoadedConfiguration;
			if (bspConfig != null)
			{
				if (string.IsNullOrEmpty(bspConfig.LoadedBsp.Directory))
					throw new Exception("Invalid BSP directory");
				var bsp = BSPCopyWindow.Run(Path.GetFullPath(project.CMakeProjectRoot.DisplayPath + "\\..\\BSP"));
				Directory.CreateDirectory(bsp);
				var job = new BspCopyJob(bspConfig.LoadedBsp.Directory, bsp);
				HostHelpers.RunWithProgress(job.RunCopy, "Copying BSP", "Copying BSP...", true, job.RequestCancel);
				var config = GetTargetPropertyList(target);
				ConfigValueParser.SetString(config.GetProperty("bsp.explicit_path", true), PathUtils.GetRelativePath(project.CMakeProjectRoot.DisplayPath, bsp, false).Replace('\\', '/'));
			}
			else
			{
				var testConfig = target.Host as ProjectConfigurations.TestConfiguration;
				if (testConfig != null)
				{
					if (string.IsNullOrEmpty(testConfig.TestName))
						throw new Exception("Invalid test framework directory");
					var tfw = BSPCopyWindow.Run(Path.GetFullPath(project.CMakeProjectRoot.DisplayPath + "\\..\\TestFW"));
					Directory.CreateDirectory(tfw);
					// For test frameworks, TestName is used as the source directory of the copy.
					var job = new BspCopyJob(testConfig.TestName, tfw);
					HostHelpers.RunWithProgress(job.RunCopy, "Copying Test Framework", "Copying Test Framework...", true, job.RequestCancel);
					var config = GetTargetPropertyList(target);
					ConfigValueParser.SetString(config.GetProperty("tests.fwref.explicit_path", true), PathUtils.GetRelativePath(project.CMakeProjectRoot.DisplayPath, tfw, false).Replace('\\', '/'));
				}
				else
					throw new Exception("Don't know how to copy this type of target under source control");
			}
			project.ReloadCodeModel(false);
		}
		catch (Exception ex)
		{
			MessageDialogs.ReportUnhandled(ex, true);
		}
	}

	/// <summary>
	/// Exports this target's BSP into its stand-alone BSP directory. Targets without a BspPath,
	/// including hosts that are not loaded configurations, end with an error dialog.
	/// </summary>
	public void ExportBsp(ProjectModel.BuildTarget target)
	{
		try
		{
			if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
				return;
			LoadProfile(target, out var profile, out var mcu);
			var bspConfig = target.Host as ProjectConfigurations.LoadedConfiguration;
			if (string.IsNullOrEmpty(bspConfig?.BspPath))
				throw new Exception("Unknown stand-alone BSP directory");
			var parameters = BSPExportWindow.Run(mcu, target, project.Targets.ArraySelect(r => r.Target2), lastExportParameters);
			lastExportParameters = parameters;
			BspExporter.ExportBsp(profile, mcu, bspConfig.BspPath, parameters);
		}
		catch (Exception ex)
		{
			MessageDialogs.ReportUnhandled(ex, true);
		}
	}

	/// <summary>
	/// For stand-alone framework targets, new files are recorded both in the framework's EFP.xml
	/// (as FRAMEWORK_ROOT-relative paths) and in the CMake source list. Other targets use the base
	/// behaviour.
	/// </summary>
	public override void WriteFolders(ProjectModel.BuildTarget target, ChildItemNode[] files, BuildSession session, VirtualSourceFolder folder, AddOptions options = AddOptions.c)
	{
		if (target.Host is ProjectConfigurations.StandaloneConfiguration framework)
		{
			string baseDir = framework.StandaloneName ?? throw new Exception($"Unknown base directory for {target.Info.name}");
			var sources = new List<string>();
			// Every file is checked before the package is touched, so one file outside the
			// framework directory aborts the whole call with no changes.
			foreach (ChildItemNode file in files)
			{
				var relativePath = PathUtils.GetRelativePath(baseDir, file.FullPath, false);
				if (Path.IsPathRooted(relativePath) || relativePath.StartsWith(".."))
					throw new Exception("Embedded Frameworks can only contain sources inside the framework directory (i.e. " + baseDir + ")");
				// Example: base C:\fw and file C:\fw\src\a.c give
				// "$$SYS:FRAMEWORK_ROOT$$/src/a.c".
				sources.Add("$$SYS:FRAMEWORK_ROOT$$/" + relativePath.Replace('\\', '/'));
			}
			// Distinct keeps re-added files from being listed twice in the package.
			UpdateFrameworkPackage(baseDir, framework.ToolchainName, fw => fw.AdditionalSourceFiles = fw.AdditionalSourceFiles.EnsureNotNull().Concat(sources).Distinct().ToArray());

			CMakeEditManager.EditableTarget editable = PrepareEditableTarget(ref target, CMakeEditManager.TargetAccessKind.SourceList, CMakeEditManager.TargetEditFlags.AllowIncompleteProperties);
			editable.AddedSources.AddRange(files.Select(r => r.FullPath));
			if (folder != null)
				foreach (ChildItemNode file in files)
					folder.Files.Add(file.RelativePath);
			// Another refresh is queued here because a refresh may already be running; OnRefreshed
			// starts it once the current one finishes.
			pendingRefresh = true;
			project.RefreshIfNotReady();
		}
		else
			base.WriteFolders(target, files, session, folder, options);
	}

	public override void OnRefreshed()
	{
		base.OnRefreshed();
		if (pendingRefresh)
		{
			// The flag is cleared before the new refresh starts, so that refresh does not queue
			// yet another one.
			pendingRefresh = false;
			BeginRefresh();
		}
	}

	/// <summary>
	/// Cancelling the customize dialog throws inside the update callback, so UpdateFrameworkPackage
	/// never saves the package and the code model is not reloaded.
	/// </summary>
	public void CustomizeFramework(ProjectModel.BuildTarget target, ProjectConfigurations.EmbeddedConfiguration framework)
	{
		var standalone = framework as ProjectConfigurations.StandaloneConfiguration ?? throw new Exception("Not a stand-alone framework");
		UpdateFrameworkPackage(standalone.StandaloneName, standalone.ToolchainName, fw =>
		{
			if (!CustomizeStandaloneFrameworkWindow.Run(fw, standalone.StandaloneName))
				throw new OperationCanceledException();
		});

		project.ReloadCodeModel(false);
	}

	/// <summary>
	/// Stand-alone frameworks keep their settings in their own self.configuration property; other
	/// frameworks use the owning BSP's bsp.frameworks.configuration. Both are lists of key=value
	/// strings.
	/// </summary>
	public void EditFrameworkProperties(ProjectModel.BuildTarget target, ProjectConfigurations.EmbeddedConfiguration framework)
	{
		var definition = framework.FrameworkDefinition ?? throw new Exception("Unknown framework");
		// A framework without configurable property groups is rejected before any dialog opens.
		if ((definition.ConfigurableProperties?.PropertyGroups?.Count ?? 0) == 0)
			throw new Exception("The framework does not define any configurable properties");
		ConfigReader config;
		ArgumentModel.IListValues values;
		if (framework is ProjectConfigurations.StandaloneConfiguration)
		{
			config = GetTargetPropertyList(target);
			values = config.GetProperty("self.configuration", true);
		}
		else
		{
			var bspTarget = framework.ConfigOwner ?? throw new Exception("Failed to locate the BSP");
			config = GetTargetPropertyList(bspTarget);
			values = config.GetProperty("bsp.frameworks.configuration", true);
		}
		var entries = ConfigValueParser.GetList(values);
		var result = EditFrameworkPropertiesWindow.Run(definition, entries.Select(r => SizeFormatter.SplitString(r, '=', r, "")).ToOverridingDictionary(r => r.Key, r => r.Value, null));
		// A null result means the dialog was cancelled and the stored list stays as it was.
		if (result != null)
			ConfigValueParser.SetList(values, result.Select(r => r.Key + "=" + r.Value).ToArray());
	}

	/// <summary>
	/// Removes a framework from the owning BSP's bsp.frameworks list, together with the frameworks
	/// it requires (directly or indirectly), after the user confirms. The change affects every
	/// project that uses this BSP.
	/// </summary>
	public void RemoveFrameworkReferences(ProjectModel.BuildTarget target, ProjectConfigurations.EmbeddedConfiguration framework)
	{
		var bspTarget = framework.ConfigOwner ?? throw new Exception("Failed to locate the BSP");
		LoadProfile(bspTarget, out var profile, out var mcu);
		var frameworks = new Dictionary<string, EmbeddedFramework>();

		// BSP frameworks are indexed only if they fit the MCU, and each is stored under both its
		// ID and its class ID (null becomes "").
		if (mcu?.BSP?.BSP?.Frameworks != null)
		{
			foreach (var fw in mcu.BSP.BSP.Frameworks)
				if (fw.IsCompatibleWithMCU(mcu.ExpandedMCU.ID))
					frameworks[fw.ID] = frameworks[fw.ClassID ?? ""] = fw;
		}
		// Toolchain-wide frameworks are indexed afterwards, so they replace BSP entries that share
		// an ID or class ID.
		if (mcu?.BSP?.Toolchain != null)
		{
			foreach (var fw in HostHelpers.BspManager.EnumerateFrameworks(mcu.BSP.Toolchain))
				frameworks[fw.ID] = frameworks[fw.ClassID ?? ""] = fw;
		}
		// The framework is looked up by its ToolchainName, which may match either an ID or a class
		// ID key.
		var removedFramework = frameworks.GetOrDefault(framework.ToolchainName) ?? throw new Exception("Failed to locate framework");
		var toRemove = new HashSet<string> { removedFramework.IDForReferenceList };
		int previousCount;
		// Adds required frameworks until the set stops growing. Example: if A requires B and B
		// requires C, the first pass adds B, the second adds C, and the third adds nothing and
		// ends the loop.
		do
		{
			previousCount = toRemove.Count;
			foreach (var id in toRemove.ToArray())
			{
				if (frameworks.TryGetValue(id, out var fw))
				{
					if (fw?.RequiredFrameworks != null)
						foreach (var requiredId in fw.RequiredFrameworks)
							if (frameworks.TryGetValue(requiredId, out var required))
								toRemove.Add(required.IDForReferenceList);
				}
			}
		}
		while (previousCount != toRemove.Count);
		if (toRemove.Count > 0)
		{
			// Only IDs that are still in the index get a line in the confirmation text.
			StringBuilder list = new StringBuilder();
			foreach (string id in toRemove)
			{
				if (frameworks.TryGetValue(id, out EmbeddedFramework fw))
				{
					list.AppendLine("\t" + fw.UserFriendlyName);
				}
			}
			// Answering No throws OperationCanceledException, so the BSP properties are left
			// unchanged.
			if (!MessageDialogs.AskYesNo(string.Format("Removing this framework will also remove the following frameworks from all projects using this BSP:\r\n{0}Proceed?", list), new object[0]))
			{
				throw new OperationCanceledException();
			}
		}

		ConfigReader config = GetTargetPropertyList(bspTarget);
		ArgumentModel.ICommandSet references = config.GetProperty("bsp.frameworks", true) as ArgumentModel.ICommandSet ?? throw new Exception("Framework references are not a list property");
		// The loop runs over a snapshot of the commands and compares each title with the
		// IDForReferenceList values collected above.
		foreach (ArgumentModel.INamed reference in references.Commands.ToArray())
			if (toRemove.Contains(reference.Title ?? ""))
				references.Contains(reference);
		project.ReloadCodeModel(false);
	}

	/// <summary>
	/// Entries are compared case-insensitively. With a non-null name, only the file-name part of
	/// each match is replaced. Example: ".../src/a.c" with "b.c" gives ".../src/b.c". With a null
	/// name, matches are set to null and the array is compacted. Returns whether anything matched,
	/// and false for a null array.
	/// </summary>
	private static bool RenameFileEntries(ref string[] entries, string oldEntry, string newName)
	{
		if (entries == null)
			return false;
		bool found = false;
		for (int index = 0; index < entries.Length; index++)
			if (entries[index].EqualsInsensitive(oldEntry))
			{
				if (newName == null)
					entries[index] = null;
				else
					entries[index] = PathHelper.ReplaceFileName(entries[index], newName);
				found = true;
			}

		if (found && newName == null)
			entries = DataExtensions.WhereNotNullArray(entries);
		return found;
	}

	/// <summary>
	/// For stand-alone framework targets, renaming or deleting a file updates both the source and
	/// header lists in EFP.xml, records the change in the editable CMake target, and returns a
	/// rename or delete operation. Other targets use the base behaviour.
	/// </summary>
	public override FileOperation RenameSourceFile(ProjectModel.BuildTarget target, SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode file, string newName)
	{
		var framework = target.Host as ProjectConfigurations.StandaloneConfiguration;
		if (framework != null)
		{
			string baseDir = framework.StandaloneName ?? throw new Exception($"Unknown base directory for {target.Info.name}");
			string relativePath = PathUtils.GetRelativePath(baseDir, file.FullPath, false);
			// The same directory check as in WriteFolders: a file outside the framework root
			// cannot be renamed through the package.
			if (Path.IsPathRooted(relativePath) || relativePath.StartsWith(".."))
				throw new Exception("Embedded Frameworks can only contain sources inside the framework directory (i.e. " + baseDir + ")");
			string frameworkPath = "$$SYS:FRAMEWORK_ROOT$$/" + relativePath.Replace('\\', '/');
			UpdateFrameworkPackage(baseDir, framework.ToolchainName, fw =>
			{
				RenameFileEntries(ref fw.AdditionalSourceFiles, frameworkPath, newName);
				RenameFileEntries(ref fw.AdditionalHeaderFiles, frameworkPath, newName);
			});

			CMakeEditManager.EditableTarget editable = PrepareEditableTarget(ref target, CMakeEditManager.TargetAccessKind.SourceList, CMakeEditManager.TargetEditFlags.AllowIncompleteProperties);
			FileOperation operation = new FileOperation
			{
				Source = FilePath.FromRaw(file.FullPath),
				Target = !string.IsNullOrEmpty(newName) ? FilePath.FromRaw(PathHelper.ReplaceFileName(file.FullPath, newName)) : default(FilePath)
			};
			// An empty newName is treated as a deletion: the file state is marked deleted and the
			// operation gets no target path.
			if (!string.IsNullOrEmpty(newName))
			{
				string newRelativePath = PathHelper.ReplaceFileName(file.RelativePath, newName);
				editable.FileStates.GetOrInsertNew(file.RelativePath).NewName = newRelativePath;
				file.ExtendPath(newRelativePath, true);
				editable.RemovedSources.Add(newRelativePath);
				operation.Scope = project.CreateRenameScope(operation.Source.DisplayPath, operation.Target.DisplayPath);
			}
			else
			{
				editable.FileStates.GetOrInsertNew(file.RelativePath).Deleted = true;
				operation.Scope = project.CreatePathScope(PathTransform.Delete, new string[]
				{
						operation.Source.DisplayPath
				});
			}
			// As in WriteFolders, a follow-up refresh is queued until the current refresh
			// finishes.
			pendingRefresh = true;
			project.RefreshIfNotReady();
			return operation;
		}
		return base.RenameSourceFile(target, file, newName);
	}

	/// <summary>
	/// Loads EFP.xml from the directory, runs the update on the framework with the given ID, saves
	/// the package and registers it again so the registry holds the new data. If the ID is missing,
	/// or the update throws, nothing is saved.
	/// </summary>
	public static void UpdateFrameworkPackage(string directory, string frameworkID, Action<EmbeddedFramework> update)
	{
		string packageFile = Path.Combine(directory, "EFP.xml");
		var package = XmlTools.LoadObject<EmbeddedFrameworkPackage>(packageFile, new Type[0]);
		EmbeddedFramework framework = package.Frameworks.FirstOrDefault((EmbeddedFramework r) => r.ID == frameworkID) ?? throw new Exception($"Could not locate the '{frameworkID}' framework in {directory}");
		update(framework);
		XmlTools.SaveObject(package, packageFile, new Type[0]);
		FrameworkRegistry.RegisterPackage(package, directory, true);
	}

	/// <summary>
	/// Only the opening of the statement is returned; the caller appends the source list and the
	/// closing.
	/// </summary>
	protected override string BuildLibraryHeader(string name)
	{
		return "add_bsp_based_library(NAME " + name + " SOURCES";
	}

	/// <summary>
	/// Adds an executable target with unit tests enabled. It uses the framework behind the existing
	/// TESTFW target; if there is none, it looks for a framework with a fixed package ID among the
	/// installed ones, and installs it from the package catalog if needed.
	/// </summary>
	public void AddTestFrameworkSample(string targetName, string cmakeFile)
	{
		var framework = (project.Targets.FirstOrDefault(r => r.Target2.Info.name == "TESTFW")?.Target2?.Host as ProjectConfigurations.TestConfiguration)?.TestFramework;
		// find_test_framework is added only when the framework did not come from an existing
		// TESTFW target.
		if (framework == null)
		{
			framework = HostHelpers.EnumerateTestFrameworks().FirstOrDefault(r => r.Key.ID == "com.dravidor.unittest.tinyembtest").Key;
			if (framework == null)
			{
				var catalog = PackageCatalogManager.GetPackageCatalog(false, PackageCatalogManager.CatalogFlags.None);
				DownloadablePackageCatalog.TFPSummary tfpsummary = catalog?.Packages?.OfType<DownloadablePackageCatalog.TFPSummary>().FirstOrDefault(r => r.PackageID == "com.dravidor.unittest.tinyembtest");
				if (tfpsummary == null)
				{
					throw new Exception("Could not locate TinyEmbeddedTest package");
				}
				PackageDownloader.InstallPackages(new PackageDownloader.DownloadEntry[] { tfpsummary.ToInstallationJob(null) }.ToList<PackageDownloader.DownloadEntry>(), false);
				framework = HostHelpers.EnumerateTestFrameworks().FirstOrDefault(r => r.Key.ID == "com.dravidor.unittest.tinyembtest").Key;
				if (framework == null)
				{
					throw new Exception("Failed to download TinyEmbeddedTest");
				}
			}
			AddLinkDependencies(project.GetFilePath(cmakeFile), "", "find_test_framework(ID " + framework.ID + ")", null, null, CMakeEditManager.RefreshOptions.NoConfirmation);
		}

		StringBuilder stringBuilder = new StringBuilder();
		// Include lines and initialization lines are merged from the framework's common settings
		// first and its embedded settings second.
		TestFrameworkDefinition.TestPlatformBuild testPlatformBuild = new TestFrameworkDefinition.TestPlatformBuild();
		testPlatformBuild.MergeWith(framework.Common);
		testPlatformBuild.MergeWith(framework.Embedded);
		foreach (string text in testPlatformBuild.IncludeLines.EnsureNotNull<string>())
		{
			stringBuilder.AppendLine(text);
		}
		stringBuilder.AppendLine();
		// The generated main() contains the include lines, then each initialization line indented
		// by a tab, then "return 0;".
		stringBuilder.AppendLine("int main()");
		stringBuilder.AppendLine("{");
		foreach (string text2 in testPlatformBuild.InitializationLines.EnsureNotNull<string>())
		{
			stringBuilder.AppendLine("\t" + text2);
		}
		stringBuilder.AppendLine("\treturn 0;");
		stringBuilder.AppendLine("}");
		var mainFile = new CMakeEditManager.SourceArgument
		{
			NameTemplate = "$$TARGETNAME$$.cpp",
			ContentTemplate = stringBuilder.ToString()
		};
		var item = new List<CMakeEditManager.SourceArgument> { mainFile };
		TestFrameworkDefinition.TestFrameworkSample testFrameworkSample = testPlatformBuild.Samples?.FirstOrDefault();
		// Only the first sample is used. Sample files that do not exist after the framework-root
		// placeholder is expanded are skipped.
		if (testFrameworkSample?.Files != null)
		{
			foreach (string text3 in testFrameworkSample.Files)
			{
				string text4 = text3.Replace("$$SYS:TESTFW_BASE$$", HostHelpers.TestFrameworksRoot);
				if (File.Exists(text4))
				{
					var sampleFile = new CMakeEditManager.SourceArgument
					{
						NameTemplate = Path.GetFileName(text4).Replace("$$PROJECTNAME$$", CMakeEditManager.TargetNamePlaceholder),
						ContentTemplate = File.ReadAllText(text4)
					};
					item.Add(sampleFile);
				}
			}
		}
		AddLinkDependencies(project.GetFilePath(cmakeFile), targetName, "add_bsp_based_executable(NAME $$TARGETNAME$$\r\n\tSOURCES $$TARGETSOURCES$$\r\n\tGENERATE_BIN\r\n\tGENERATE_MAP\r\n\tBUILD_UNIT_TESTS)", item.ToArray(), null, CMakeEditManager.RefreshOptions.NoConfirmation);
	}

	/// <summary>
	/// Each chosen file becomes an add_embedded_resource statement linked to this target. Each
	/// resource gets a CMake identifier that is unique among all target names and among the
	/// resources added in this call.
	/// </summary>
	public void AddResourceDirectory(ProjectModel.BuildTarget target)
	{
		string[] selectedPaths;
		var files = project.BrowseForFiles(project.GetFilePath(target.SourceDirectory), "All Files|*.*", project.GetFilePath(project.GetTargetName(target, null, false)), out selectedPaths);
		if (!files.IsNullOrEmpty())
		{
			var parser = LoadCMakeFile(target.Session.Source.FilePath) ?? throw new Exception($"Failed to start editing CMakeLists.txt file: {target.Session.Source.FilePath}");
			var usedNames = project.CodeModel?.AllTargets?.Select(r => r.Info.name ?? "").ToHashSet(null) ?? new HashSet<string>();
			foreach (var file in files)
			{
				var name = PathUtils.MakeValidName(file.FileName, PathUtils.NameKind.CMakeIdentifier);

				// Tries the base name, then name2 up to name98. Example: if "logo" is taken,
				// "logo2" is used. If every candidate is taken, the base name is kept.
				for (int index = 1; index < 99; index++)
				{
					var candidate = name;
					if (index > 1)
						candidate += index.ToString();
					if (!usedNames.Contains(candidate))
					{
						name = candidate;
						usedNames.Add(candidate);
						break;
					}
				}
				var query = new QueryDefinition("add_embedded_resource", new[] { "NAME", name, "SOURCE", file.RelativePath.Replace('\\', '/'), "TARGETS", GetTargetDisplayName(target) }) { IsExtensionCommand = true };
				parser.InsertStatement(ExecutionMode.Parallel, null, query, out int _);
				// The code model is reloaded after each inserted statement.
				project.ReloadCodeModel(false);
			}
		}
	}

	/// <summary>
	/// Only file-configured targets other than this one can be embedded. The dialog picks the
	/// source target and section name for an embed_target_output statement.
	/// </summary>
	public void EmbedTargetOutput(ProjectModel.BuildTarget target)
	{
		var candidates = project.AllTargets.Where(r => r.Host is ProjectConfigurations.FileConfiguration2 && !ReferenceEquals(r, target)).ToArray();
		if (candidates.IsNullOrEmpty())
			throw new Exception("The project does not contain other executable targets. Please add it via project context menu first.");
		EmbedTargetOutputWindow.Result result = EmbedTargetOutputWindow.Run(candidates.ArraySelect(r => r.Info.name), target.Info.name);
		var parser = LoadCMakeFile(target.Session.Source.FilePath) ?? throw new Exception($"Failed to start editing CMakeLists.txt file: {target.Session.Source.FilePath}");
		var query = new QueryDefinition("embed_target_output", new[] { "FROM_TARGET", result.SourceTarget ?? throw new Exception("Missing source target"), "IN_TARGETS", GetTargetDisplayName(target), "SECTION", result.SectionName }) { IsExtensionCommand = true };
		parser.InsertStatement(ExecutionMode.Parallel, null, query, out int _);
		project.ReloadCodeModel(false);
	}

	public void SetLinkerScript(ProjectModel.BuildTarget target)
	{
		string[] selectedPaths;
		var files = project.BrowseForFiles(project.GetFilePath(target.SourceDirectory), "Linker Scripts|*.ld;*.lds", project.GetFilePath(project.GetTargetName(target, null, false)), out selectedPaths);
		// Only the first selected file is used; cancelling the dialog leaves ld.script as it is.
		string script = files.FirstOrDefault()?.RelativePath;
		if (script != null)
		{
			ConfigReader config = GetTargetPropertyList(target);
			ConfigValueParser.SetString(config.GetProperty("ld.script", true), script);
			project.ReloadCodeModel(false);
		}
	}

	/// <summary>
	/// Copies the target's current linker script into the folder given by GetTargetIdentifier and
	/// points ld.script at the copy by file name only.
	/// </summary>
	public void CopyLinkerScript(ProjectModel.BuildTarget target)
	{
		string text = (target.Host as ProjectConfigurations.FileConfiguration2)?.FileName;
		if (string.IsNullOrEmpty(text))
		{
			throw new Exception("Unknown linker script for " + target.Info.name);
		}
		if (!File.Exists(text))
		{
			throw new Exception("Missing " + text);
		}
		string text2 = Path.Combine(GetTargetIdentifier(target), Path.GetFileName(text));
		// Repeats until the chosen name is free or the user picks Overwrite. Cancel, or any result
		// that is not a bool, aborts with OperationCanceledException.
		while (File.Exists(text2))
		{
			var advancedMessageBox = new AdvancedMessageBox(text2 + " already exists. Overwrite?", "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Question, null, new AdvancedMessageBox.ButtonDescription[]
			{
					new AdvancedMessageBox.ButtonDescription
					{
						Name = "_Overwrite",
						Result = true
					},
					new AdvancedMessageBox.ButtonDescription
					{
						Name = "_Rename",
						Result = false
					},
					(AdvancedMessageBox.ButtonDescription)System.Windows.Forms.DialogResult.Cancel
			});
			advancedMessageBox.ShowDialog();
			object pressedButtonResult = advancedMessageBox.PressedButtonResult;
			if (!(pressedButtonResult is bool))
			{
				throw new OperationCanceledException();
			}
			bool? flag = (bool?)pressedButtonResult;
			if (flag.GetValueOrDefault())
			{
				break;
			}
			string text3 = StringInputWindow.Run("Enter new linker script name", "Please enter the new name for the local copy of the linker script:", "New name:", Path.GetFileName(text2));
			if (text3 == null)
			{
				throw new OperationCanceledException();
			}
			// Only the file-name part of the entered text is kept, so the copy always stays in the
			// target folder; the loop then checks the new name again.
			text2 = Path.Combine(GetTargetIdentifier(target), Path.GetFileName(text3));
		}
		File.WriteAllText(text2, File.ReadAllText(text));
		ConfigReader config = GetTargetPropertyList(target);
		ConfigValueParser.SetString(config.GetProperty("ld.script", true), Path.GetFileName(text2));
		project.ReloadCodeModel(false);
	}

	/// <summary>
	/// Only targets owned by a dummy BSP are affected. Any file under them counts as ignored, and a
	/// target counts as ignored when its presence in the BSP's IncludePaths equals excluded.
	/// Example: listed and excluded=true gives true. Exceptions and all other items give false.
	/// </summary>
	public override bool IsFileIgnored(IItemExpandable item, bool excluded, string file)
	{
		try
		{
			ProjectModel.BuildTarget target = item as ProjectModel.BuildTarget;
			if (target != null)
			{
				var config = target.Host as ProjectConfigurations.ConfigurationBase;
				if (config != null)
				{
					var bspConfig = config.ConfigOwner?.Host as ProjectConfigurations.LoadedConfiguration;
					if (bspConfig != null && bspConfig.IsDummy)
					{
						if (file != null)
						{
							return true;
						}
						string[] e = bspConfig.IncludePaths;
						return ((e != null && e.Contains(target.Info.name)) ? true : false) == excluded;
					}
				}
			}
		}
		catch
		{
		}
		return false;
	}

	/// <summary>
	/// Adds or removes a code-coverage exclusion on the owning dummy BSP: a whole target by name
	/// when file is null, otherwise a single file by its source location. Targets without a dummy
	/// BSP are left alone.
	/// </summary>
	public override void EnsureSupported(IItemExpandable item, bool include, string file)
	{
		ProjectModel.BuildTarget target = item as ProjectModel.BuildTarget;
		if (target == null) return;
		var config = target.Host as ProjectConfigurations.ConfigurationBase;
		if (config == null) return;
		var bspConfig = config.ConfigOwner?.Host as ProjectConfigurations.LoadedConfiguration;
		if (bspConfig == null || !bspConfig.IsDummy)
			return;
		ConfigReader bspProperties = GetTargetPropertyList(config.ConfigOwner);
		string value;
		ArgumentModel.IListValues list;
		if (file == null)
		{
			list = bspProperties.GetProperty("bsp.coverage.exclude.targets", true);
			value = target.Info.name;
		}
		else
		{
			list = bspProperties.GetProperty("bsp.coverage.exclude.files", true);
			ChildItemNode node = new DebugContext(target.SourceDirectory, ItemSortOrder.b).GetChild(file);
			value = project.GetSourceLocation(target, node, false);
		}
		// Including requires the value to be excluded already, and excluding requires it not to
		// be, so a repeated request throws instead of silently doing nothing.
		if (include)
		{
			if (!ConfigValueParser.GetList(list).Contains(value))
			{
				throw new Exception(value + " is not excluded from code coverage");
			}
			ConfigValueParser.RemoveValue(list, value);
			return;
		}
		else
		{
			if (ConfigValueParser.GetList(list).Contains(value))
			{
				throw new Exception(value + " is already excluded from code coverage");
			}
			ConfigValueParser.AddValues(list, new string[] { value });
			return;
		}
	}

	/// <summary>
	/// Reference list produced by PopulateReferenceList that keeps the BSP and test-framework
	/// groups alongside the combined References. Lists of other types are ignored by the embedded
	/// validation and apply steps.
	/// </summary>
	private class EditableTargetList : CMakeEditManager.ReferenceEditList
	{
		public List<CMakeEditManager.EditableTargetReference> BspReferences;
		public List<CMakeEditManager.EditableTargetReference> TestFrameworkReferences;
	}

	/// <summary>
	/// Directory copy that the progress window can cancel. RequestCancel sets a flag, and the next
	/// per-path callback throws OperationCanceledException, which stops the copy.
	/// </summary>
	private class BspCopyJob
	{
		private readonly string sourceDirectory;
		private readonly string targetDirectory;
		private bool cancelRequested;

		public BspCopyJob(string sourceDirectory, string targetDirectory)
		{
			this.sourceDirectory = sourceDirectory;
			this.targetDirectory = targetDirectory;
		}

		public void RunCopy()
		{
			FileHelper.CopyDirectory(sourceDirectory, targetDirectory, CheckCancelled);
		}

		/// <summary>
		/// Returns true for every path while no cancel has been requested.
		/// </summary>
		private bool CheckCancelled(string path, bool flag)
		{
			if (cancelRequested)
				throw new OperationCanceledException();
			return true;
		}

		public void RequestCancel()
		{
			cancelRequested = true;
		}
	}
}
