/*
 * Turns a loaded CMake project model into an embedded project view. BuildTargetModel reads
 * per-target properties through j22 to attach a kind-specific object to each SourceEntry's f1
 * field, then makes a second pass that links targets to the BSPs, test frameworks, resources and
 * source targets they reference. Most other members (build and debug info, path mapping, tree
 * visibility, selection, node creation) branch on the runtime type of f1, so they give useful
 * answers only after that model is built. BspPackageCache keeps loaded BSPs and parsed framework
 * files for as long as this object lives, so rebuilding the model reuses them.
 */
using BSPEngine;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDB.Backend.Embedded.CMake;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using static VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Embedded.Classic;
using VisualGDBProjectHelpers;

internal class EmbeddedCMakeProjectModel : ProjectContext
{
	/// <summary>
	/// Created once per project model and reused by every BuildTargetModel call, so BSPs and
	/// EFP.xml files are not reloaded on each rebuild.
	/// </summary>
	private readonly BspPackageCache m_PackageManager;

	public EmbeddedCMakeProjectModel(ProjectHost tracker, VisualGDBProjectSettings2 settings) : base(tracker, settings)
	{
		m_PackageManager = new BspPackageCache();
		// Stores the nested factory in the inherited s4 field; CreateNode in that factory decides
		// which node class represents each model item.
		s4 = new ModelItemViewFactory();
	}

	protected override zb1 v_2()
	{
		return new bz2(this);
	}

	/// <summary>
	/// Throws InvalidCastException if o1 holds anything other than a bz2.
	/// </summary>
	public bz2 TypedProject => (bz2)o1;

	/// <summary>
	/// Returns a default BspAlias when the target, its name or its BSP_ALIAS property is missing; a
	/// default alias has a null model and name, so ToString and RootPath both return null.
	/// </summary>
	public BspAlias GetBspAlias(ProjectModel.SourceEntry target)
	{
		string strTargetName = target?.i?.name;
		if (strTargetName == null)
			return new BspAlias();

		string strAlias = j22.a(b_12, strTargetName, "BSP_ALIAS");
		if (strAlias == null)
			return new BspAlias();

		return new BspAlias(this, strAlias);
	}

	/// <summary>
	/// Adds a platform with a Windows project override, a cloned CMake build configuration and
	/// local GDB debugging. Errors, including a duplicate platform name or a null CMake build
	/// configuration, are thrown inside the try block and shown through vg.f.
	/// </summary>
	public void AddSimulationPlatform()
	{
		try
		{
			var args = AddSimulationPlatformWindow.Run(cdq.Configurations.IsNullOrEmpty());
			if (args == null)
				return;
			// When Configurations is null, a fresh list is built here and passed on to g6.
			var cfgs = cdq.Configurations ?? new List<VisualGDBConfiguration>();
			if (cfgs.FirstOrDefault(c => c.PlatformName == args.PlatformName) != null)
				throw new Exception($"'{args.PlatformName}' already exists.");

			List<string> newCfgs = new List<string>(), copiedCfgs = new List<string>();
			string oldMainCfg;
			// With no configurations yet, one for the existing main platform is added first.
			// Example: PlatformName "Sim" and NewMainPlatformName "Main" give entries Main and
			// Sim, newCfgs = [Main, Sim] and copiedCfgs = [p1], so c_2 creates Main from p1's
			// settings as well as Sim.
			if (cfgs.Count == 0)
			{
				oldMainCfg = ProjectContext.p1;
				if (args.NewMainPlatformName != null && args.NewMainPlatformName != ProjectContext.p1)
				{
					oldMainCfg = args.NewMainPlatformName;
					copiedCfgs.Add(ProjectContext.p1);
					newCfgs.Add(args.NewMainPlatformName);
				}
				cfgs.Add(new VisualGDBConfiguration { PlatformName = oldMainCfg });
			}
			var cm = (((l72)cds).g1.Build as CMakeBuildSubsystemSettings)?.Clone();
			if (cm == null)
				throw new Exception("Failed to load CMake build settings");
			// Only the clone gets the toolchain chosen in the window.
			cm.ToolchainID = args.Toolchain.Key;

			cfgs.Add(new VisualGDBConfiguration
			{
				PlatformName = args.PlatformName,
				ProjectSettingsOverride = new WindowsProjectSubsystemSettings(),
				BuildSettingsOverride = cm,
				DebugSettingsOverride = new LocalDebugSubsystemSettings
				{
					LaunchGDBSettings = new GDBLaunchParametersNewInstance
					{
						DebuggedProgram = "$(SelectedCMakeTarget)",
						ProgramArguments = "$(SelectedCMakeTargetArgs)",
						WorkingDirectory = "$(SelectedCMakeTargetLaunchDir)",
					}
				}
			});
			newCfgs.Add(args.PlatformName);
			// g6 receives the full list before c_2 is told about the new and copied platform
			// names.
			g6(cfgs);
			th.q1.k1.e3.c_2(newCfgs.ToArray(), null, copiedCfgs.ToArray(), null);
			vg.o($"Added the '{args.PlatformName}' platform. Use Visual Studio Configuration Manager to select it.");
		}
		catch (Exception ex)
		{
			vg.f(ex);
		}
	}

	/// <summary>
	/// A null target yields null, but a target with no matching b52 throws instead of returning
	/// null.
	/// </summary>
	public b52 FindTargetByUniqueId(ProjectModel.SourceEntry target)
	{
		if (target == null)
			return null;
		return t.FirstOrDefault(x => x.b.UniqueID == target.UniqueID) ?? throw new Exception($"Could not find a target object for {target.UniqueID}");
	}

	protected override void AddProjectInfoForBuilding(IDELevelProjectInfoForBuilding ret, oq3 loadedMCU)
	{
		base.AddProjectInfoForBuilding(ret, loadedMCU);
		List<string> dependencies = new List<string>();
		// Collects the d.e.t value of every resource attached to any code target, so CMake also
		// tracks those resources as build dependencies.
		foreach (var target in t)
		{
			if (target.b.f1 is bg3.i code && code.c != null)
			{
				foreach (var d in code.c)
				{
					dependencies.Add(d.e.t);
				}
			}
		}
		if (ret.CMakeInfo != null)
		{
			var e = new EmbeddedCMakeExtension();
			ret.CMakeInfo.ShowMemoryUsageOutput = true;
			ret.CMakeInfo.Extension = e;
			ret.CMakeInfo.ExtraDependencies = dependencies.ToArray();
			// The startup, BSP and test framework references are filled only when the target w.b
			// has a non-null reference list (g1.a).
			if (base.w?.b?.g1?.a != null)
			{
				e.StartupTargetReference = new CMakeTargetReference(base.w.b);
				if (base.w.b?.f1 is bg3.h exe)
				{
					if (((bg3.i)exe).b != null)
						e.BSPReference = new CMakeTargetReference(((bg3.i)exe).b);
					if (exe.c != null)
						e.TestFWReference = new CMakeTargetReference(exe.c);
				}
			}
		}

		// Set independently of CMakeInfo, so the linker script is reported even when no CMake info
		// exists.
		if (base.w?.b?.f1 is bg3.h me && !string.IsNullOrEmpty(me.d))
			ret.KnownLinkerScript = new LinkerScriptInfo(me.d, null);
	}

	protected override void AddDebuggingInfo(IDELevelProjectInfoForDebugging ret, oq3 model, b52 target)
	{
		base.AddDebuggingInfo(ret, model, target);
		// Collects c_4 of every referenced target and drops nulls; nothing happens unless the
		// extension is an EmbeddedCMakeExtension.
		if (target.b?.g1?.a != null)
		{
			var eret = ret.CMakeInfo?.Extension as EmbeddedCMakeExtension;
			if (eret != null)
				eret.AllReferencedLibraries = target.b.g1.a.Select(r => r.d?.c_4).WhereNotNullArray();
		}
	}

	protected override bool IsFindBspStep(ProjectModel.SourceEntry target)
	{
		return target?.dwu?.a.c.StatementName == "find_bsp";
	}

	/// <summary>
	/// Reads cc.instrumentation.coverage on the BSP used by the startup target; the property may be
	/// a string ("1" means on) or a boolean. wasOn reports the prior state and the property is then
	/// switched on. Example: a string "0" gives wasOn = false and becomes "1"; any other property
	/// type throws.
	/// </summary>
	public void CheckCoverageInstrumentation(out bool wasOn)
	{
		var bsp = (c5(true).b?.f1 as bg3.i)?.b ?? throw new Exception("Failed to locate the BSP target for the startup target");
		var props = TypedProject.u1(bsp);
		var prop = props.j("cc.instrumentation.coverage", true);
		if (prop is hl2.i)
			wasOn = ((hl2.i)prop).o == "1";
		else if (prop is hl2.f)
			wasOn = ((hl2.f)prop).k;
		else
			throw new Exception("Unexpected property type: " + prop?.GetType());
		if (!wasOn)
		{
			if (prop is hl2.i)
				((hl2.i)prop).o = "1";
			else if (prop is hl2.f)
				((hl2.f)prop).k = true;
		}
	}

	public override string GetProjectFilePath(ProjectModel.SourceEntry tgt, ChildItemNode file, bool forHeader = false)
	{
		// For a bg3.g with l set, files under its b folder are written relative to ${BSP_ROOT}.
		// Example: b = C:\BSP and file C:\BSP\src\a.c give "${BSP_ROOT}/src/a.c". Other files go
		// through b_12.e_2 and then the base class.
		var src = tgt?.f1 as bg3.g;
		if (src != null && src.l)
		{
			var fbsp = Path.GetFullPath(file.t);
			var bsp = Path.GetFullPath(src.b);
			if (fbsp.StartsWith(bsp, StringComparison.InvariantCultureIgnoreCase))
				return "${BSP_ROOT}" + fbsp.Substring(bsp.Length).Replace('\\', '/');
		}
		return b_12?.e_2?.c(file.t) ?? base.GetProjectFilePath(tgt, file, forHeader);
	}

	/// <summary>
	/// Yields the enum's default value when any link from cds to the toolchain is null.
	/// </summary>
	public BSPEngine.ToolchainSubtype ToolchainSubtype => (cds?.v1?.BSPToolchain?.Toolchain?.Subtype).GetValueOrDefault();
	public string GnuTargetId => cds?.v1?.BSPToolchain?.Toolchain?.GNUTargetID;

	public bool HasWindowsProjectConfiguration
	{
		get
		{
			// True when any configuration carries a Windows project override, such as those
			// AddSimulationPlatform creates.
			var win = g.Configurations?.FirstOrDefault(c => c.ProjectSettingsOverride is WindowsProjectSubsystemSettings);
			return win != null;
		}
	}

	/// <summary>
	/// Runs in two passes: the first creates an f1 object for every target from its kind, and the
	/// second resolves references between them. The passes are separate so a reference resolves
	/// whatever order the targets come in. Any exception is logged and the base model is returned
	/// instead.
	/// </summary>
	protected override b52 BuildTargetModel(ProjectModel model, bool addingToExistingModel, q52 controller, BuildPaths buildHistory)
	{
		try
		{
			var baseTargets = model.h.ToArray();
			var targetMap = new Dictionary<string, ProjectModel.SourceEntry>();
			foreach (var t in baseTargets)
			{
				// Duplicate names keep the last target in the map.
				targetMap[t.i.name] = t;
				string id = t.i.name;
				// Targets whose kind matches no case keep their current f1.
				switch (t.dwu.dwj?.k.e)
				{
					case "bsp":
					case "standalone_bsp":
						string bspProjectPath = j22.d(b_12, id, "CONFIGURABLE_PROJECT");
						bg3.g bspModel;
						// A non-empty CONFIGURABLE_PROJECT selects the bg3.l variant with
						// configurator data; otherwise a plain bg3.g is built from SOURCE and
						// EXPLICIT_LOCATION.
						if (bspProjectPath != null && bspProjectPath != "")
							bspModel = new bg3.l { a = bspProjectPath, c = j22.d(b_12, id, "CONFIGURATOR_ID"), b = j22.d(b_12, id, "GENERATED_PROJECT_PROFILE") };
						else
							bspModel = new bg3.g { b = j22.d(b_12, id, "SOURCE"), j = j22.d(b_12, id, "EXPLICIT_LOCATION") };
						bspModel.h = j22.d(b_12, id, "COVERAGE_ENABLED") == "1";
						bspModel.e = j22.d(b_12, id, "TARGETS_EXCLUDED_FROM_COVERAGE")?.Split(';');
						bspModel.dvo = j22.d(b_12, id, "MCU");
						((bg3.i)bspModel).b = t;
						bspModel.k = cds?.v1;
						var desc = new BspDescriptor(j22.d(b_12, id, "ID"), j22.d(b_12, id, "SOURCE"));
						// The BSP is loaded only when an ID is present; loading goes through the
						// cache keyed by ID and source.
						if (!string.IsNullOrEmpty(desc.ID))
							m_PackageManager.LoadBspInto(cds?.v1?.BSPToolchain, desc, bspModel);
						t.f1 = bspModel;
						break;
					case "auxiliary_exe_output":
						t.f1 = new bg3.c();
						break;
					case "testfw":
						var testFramework = new bg3.m { d = j22.b(b_12, id, "FRAMEWORK_ID") };
						testFramework.b = th.i(testFramework.d, out testFramework.a);
						t.f1 = testFramework;
						break;
					case "bsp_exe":
						t.f1 = new bg3.h { d = j22.a(b_12, id, "LINKER_SCRIPT").NullIfEmpty(), a = j22.a(b_12, id, "EXPLICIT_LINKER_SCRIPT").NullIfEmpty() };
						break;
					case "bsp_lib":
						t.f1 = new bg3.k();
						break;
					case "bsp_framework":
						// An unparsable or missing FRAMEWORK_TYPE falls back to the enum's default
						// value.
						t.f1 = new bg3.a { d = j22.b(b_12, id, "FRAMEWORK_ID"), dvn = j22.b(b_12, id, "FRAMEWORK_CAPTION"), c = np3<EmbeddedFrameworkType>.c(j22.b(b_12, id, "FRAMEWORK_TYPE")).GetValueOrDefault() };
						break;
					case "standalone_framework":
						t.f1 = new bg3.f { d = j22.b(b_12, id, "FRAMEWORK_ID"), dvn = j22.b(b_12, id, "FRAMEWORK_CAPTION"), a = j22.b(b_12, id, "FRAMEWORK_LOCATION") };
						break;
					case "resource_object":
						t.f1 = new bg3.j();
						break;
					case "resource_header":
						t.f1 = new bg3.d();
						break;
					case "embedded_target":
						t.f1 = new bg3.e { a = j22.c(b_12, id, "SOURCE_TARGET") };
						break;
				}
				// IS_DUMMY is read for every kind whose object is a bg3.i, whichever case created
				// it.
				if (t.f1 is bg3.i dummyCandidate)
				{
					dummyCandidate.a = j22.a(b_12, id, "IS_DUMMY") == "1";
				}
			}

			foreach (var t in baseTargets)
			{
				if (t.f1 is bg3.i codeModel)
				{
					if (t.g1?.a != null)
					{
						foreach (var a in t.g1.a)
						{
							// Each referenced BSP target becomes codeModel.b, so when several are
							// referenced the last one wins. Targets whose f1 is bg3.a are also
							// added to that BSP's f list.
							if (a.d?.f1 is bg3.g referencedBsp)
							{
								codeModel.b = a.d;
								if (t.f1 is bg3.a)
									referencedBsp.f.Add(t);
							}
							else if (a.d?.f1 is bg3.m)
							{
								if (t.f1 is bg3.h tfc)
									tfc.c = a.d;
							}
						}
					}

					// A bg3.f with a location loads EFP.xml from that folder. A bg3.f without one
					// falls to the bg3.a branch if it is also a bg3.a. That branch looks the
					// framework up in the BSP's Frameworks by ClassID or ID, or through th.r2.h2
					// for EFP frameworks.
					if (t.f1 is bg3.f ef && !ef.a.IsNullOrEmpty())
						ef.b = m_PackageManager.LoadFrameworkFile(ef.a);
					else if (t.f1 is bg3.a framework)
					{
						if (codeModel.b?.f1 is bg3.g bsp && framework.d != null)
						{
							if (framework.c == EmbeddedFrameworkType.BSP)
								framework.b = bsp.d?.BSP?.Frameworks?.FirstOrDefault(app => app.ClassID == framework.d || app.ID == framework.d);
							else if (framework.c == EmbeddedFrameworkType.EFP)
								framework.b = th.r2.h2(framework.d);
						}
					}

					// REFERENCED_RESOURCES is a semicolon list of resource target names. Example:
					// "logo;font" gives two entries, but a name with no SOURCE_FILE property is
					// skipped.
					var resources = j22.a(b_12, t.i.name, "REFERENCED_RESOURCES")?.Trim().NullIfEmpty();
					if (resources != null)
					{
						var sc = new ur(t.o, o52.b);
						var resourceList = new List<x73>();
						foreach (var r in resources.Split(';'))
						{
							x73 rr = null;
							string sourcePath = j22.c(b_12, r, "SOURCE_FILE");
							if (!string.IsNullOrEmpty(sourcePath))
							{
								rr = new x73
								{
									d = r,
									e = sc.e(ix.k(sourcePath)),
									a = t,
									b = targetMap.GetOrDefault(r),
									c = j22.c(b_12, r, "RESOURCE_HEADER"),
									f = j22.c(b_12, r, "SECTION"),
								};
							}
							if (rr?.a != null)
								resourceList.Add(rr);
						}
						// codeModel.c is left untouched when no resource resolves.
						if (resourceList.Count > 0)
							codeModel.c = resourceList.ToArray();
					}
				}

				// Resolves SOURCE_TARGET by name; an unknown name leaves b null.
				if (t.f1 is bg3.e etm && !string.IsNullOrEmpty(etm.a))
					etm.b = targetMap.GetOrDefault(etm.a);
			}
			// The existing id3 is kept when o_2 accepts the new model; otherwise it is replaced,
			// and its e flag is then set to match addingToExistingModel.
			if ((g_4 as id3)?.o_2(model) != true)
			{
				g_4 = new id3(this, model);
			}
			var o = g_4 as id3;
			if (o.e != addingToExistingModel)
				o.e = addingToExistingModel;
			return g1();
		}
		catch (Exception ex)
		{
			hn2.p1.p(ex, "Failed to build Embedded CMake target model");
			return base.BuildTargetModel(model, addingToExistingModel, controller, buildHistory);
		}
	}

	public void ReconfigureProject(bool isGenerate, ProjectModel.SourceEntry target = null)
	{
		// With no explicit target, the first target holding a bg3.l is used.
		if (target == null)
			target = b5.FirstOrDefault(x => x.f1 is bg3.l);

		bg3.l cbm = target.f1 as bg3.l ?? throw new Exception("Failed to load the externally configurable project information");
		// The configurator is looked up by the CONFIGURATOR_ID stored in the model; q6(false) then
		// runs after the configurator has rewritten the project.
		var cfg = th.q1.w_2.e(cbm.c) ?? throw new Exception("Failed to locate the external configurator");
		cfg.a(cbm, isGenerate);
		q6(false);
		vg.o("The project structure has been updated successfully.");
	}

	public override bool IsVisibleInTree(SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FileNode filter)
	{
		if (!base.IsVisibleInTree(filter))
			return false;
		if (filter.j is ProjectModel.SourceEntry entry)
		{
			// A bg3.g is shown only when l is set, and bg3.a entries are always hidden; every
			// other entry follows the base class.
			if (entry.f1 is bg3.g bsp)
				return bsp.l;
			if (entry.f1 is bg3.a)
				return false;
		}
		return true;
	}

	public override bool CanBeSelected(c83 BuildModelitem)
	{
		if (BuildModelitem is ProjectModel.SourceEntry target)
		{
			// A bg3.a that is not a bg3.f cannot be selected unless it is also a bg3.g with l set.
			if (target.f1 is bg3.a && !(target.f1 is bg3.f))
			{
				if (!(target.f1 is bg3.g bsp) || !bsp.l)
					return false;
			}
		}
		return base.CanBeSelected(BuildModelitem);
	}

	/// <summary>
	/// Offers two fixed templates whose $$TARGETNAME$$ and $$TARGETSOURCES$$ placeholders are
	/// filled in when the item is created. The h5 items come next, and a unit test entry is added
	/// last only when bv.b returns true.
	/// </summary>
	public override AddNewProjectItemWindow.Item[] GetNewItemTemplates()
	{
		var items = new List<AddNewProjectItemWindow.Item>
		{
			new AddNewProjectItemWindow.Item
			{
				Name = "Embedded Executable",
				FileNameBase = "Executable",
				Type = AddNewProjectItemWindow.ItemType.Executable,
				Tag = new h42
				{
					a = "add_bsp_based_executable(NAME $$TARGETNAME$$\r\n\tSOURCES $$TARGETSOURCES$$\r\n\tGENERATE_BIN\r\n\tGENERATE_MAP)",
					c = "int main()\n{\n\tasm(\"nop\");\n\t//TODO: add your logic here\n\treturn 0;\n}\n"
				}
			},
			new AddNewProjectItemWindow.Item
			{
				Name = "Embedded Static Library",
				FileNameBase = "StaticLibrary",
				Type = AddNewProjectItemWindow.ItemType.StaticLibrary,
				Tag = new h42
				{
					a = "add_bsp_based_library(NAME $$TARGETNAME$$\r\n\tSOURCES $$TARGETSOURCES$$)",
					c = "int $$TARGETNAME$$Function()\n{\n\treturn 123;\n}\n",
					b = "#pragma once\r\n\r\n#ifdef __cplusplus\r\nextern \"C\"\r\n{\r\n#endif\r\n\r\nint $$TARGETNAME$$Function();\r\n\r\n#ifdef __cplusplus\r\n}\r\n#endif\r\n\r\n"
				}
			}
		};
		items.AddRange(h5());
		if (bv.b(bv.a.j, false))
		{
			items.Add(new AddNewProjectItemWindow.Item
			{
				Name = "Unit Test Executable",
				FileNameBase = "TestExecutable",
				Type = AddNewProjectItemWindow.ItemType.UnitTest,
				Tag = new sp1(new Action<AddNewProjectItemWindow.RunResult>(RunTestRecordWizard))
			});
		}
		return items.ToArray();
	}

	public override string GetItemDirectory(ProjectModel.SourceEntry m, string migratedMkFile, bool forHeader)
	{
		// Editable BSPs use their source folder and standalone frameworks their location.
		// Executables and libraries use the folder holding dwu.b.a, and everything else defers to
		// the base class.
		if (m.f1 is bg3.g bsp && bsp.l)
			return bsp.b;
		if (m.f1 is bg3.f frameworkModel)
			return frameworkModel.a ?? throw new Exception("Could not locate the directory for " + m.i.name);
		if (m.f1 is bg3.h || m.f1 is bg3.k)
		{
			if (m.dwu?.b.a != null)
				return Path.GetDirectoryName(m.dwu.b.a);
		}
		return base.GetItemDirectory(m, migratedMkFile, forHeader);
	}

	public override bool IsDirectoryNode(SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FileNode filter)
	{
		// Only bg3.g and bg3.a entries count as directory nodes.
		if (filter.j is ProjectModel.SourceEntry entry)
		{
			if (entry.f1 is bg3.g || entry.f1 is bg3.a)
				return true;
		}
		return false;
	}

	public override void CopyFileIntoProject(SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FileNode command)
	{
		// Finds the target behind the file's node, then the first executable whose b is that
		// target. The file is copied into that executable's folder and added to its sources.
		var bspTarget = ((command.j as ProjectModel.SourceEntry)?.f1 as bg3.i)?.b ?? throw new Exception("Failed to locate the BSP corresponding to " + command.c);
		var referencingTarget = b5.FirstOrDefault(x => x.f1 is bg3.h exe && ((bg3.i)exe).b == bspTarget) ?? throw new Exception($"No executables reference {bspTarget.i.name}");
		string referencingDir = Path.GetFullPath(referencingTarget.o);
		string newFilePath = Path.Combine(referencingDir, command.d_2.o);
		string extraWarning = null;
		if (File.Exists(newFilePath))
			extraWarning = $"\r\nTHE ORIGINAL CONTENTS OF {newFilePath} WILL BE OVERWRITTEN.";

		// Declining throws OperationCanceledException so the caller stops before any file is
		// copied.
		if (!vg.h($"{command.d_2.o} will be copied to {referencingDir} and added directly to {referencingTarget.i.name} so that you can edit it.{extraWarning}\r\nThe original file will be excluded from building. Proceed?"))
		{
			throw new OperationCanceledException();
		}
		// Overwrites an existing copy, which the confirmation text warns about.
		File.Copy(command.c, newFilePath, true);

		using (var operationsHistory = new p12())
		{
			TypedProject.p_2(referencingTarget, new ChildItemNode[] { new ur(referencingTarget.o, o52.a).e(command.d_2.o) }, operationsHistory, null, sg2.a);
		}
		// Opens the new copy in the editor once it belongs to the executable.
		th.q1.k1.e1_2(newFilePath, -1, -1, nr2.f);
	}

	private void RunTestRecordWizard(AddNewProjectItemWindow.RunResult wizardResult)
	{
		TypedProject.r(wizardResult.FinalName, wizardResult.Location);
	}

	/// <summary>
	/// Order matters: bg3.f is tested before bg3.a, so standalone frameworks get tn nodes, not m4
	/// nodes.
	/// </summary>
	private class ModelItemViewFactory : NodeFactory
	{
		public override IProjectNode2 CreateNode(ProjectContext context, BuildRequest3 item)
		{
			var project = (EmbeddedCMakeProjectModel)context;
			if (item is tj1 groupItem)
				return new wv(context, groupItem);
			if (item is ProjectModel.SourceEntry entry)
			{
				if (entry.f1 is bg3.f)
					return new tn(project, entry);
				if (entry.f1 is bg3.a)
					return new m4(project, entry);
				if (entry.f1 is bg3.h)
					return new us1(project, entry, false);
				return new ad3(context, entry, false);
			}
			if (item is ProjectModel.v variable)
				return new mb3(context, variable);
			if (item is ProjectModel.r reference)
				return new ku(context, reference);
			if (item is g51 listItem)
				return new s4(context, listItem, this);
			if (item is x73 resource)
				return new zm2(project, resource);
			if (item is is1 childItem)
				return new g6(context, childItem, this);
			if (item is p4 otherItem)
				return new po1(project, otherItem);
			return base.CreateNode(context, item);
		}
	}

	/// <summary>
	/// Pairs an alias name with the model whose properties hold its ROOT value.
	/// </summary>
	public struct BspAlias
	{
		private readonly EmbeddedCMakeProjectModel projMode;
		private readonly string Alias;

		public BspAlias(EmbeddedCMakeProjectModel projMode, string alias)
		{
			this.projMode = projMode;
			this.Alias = alias;
		}

		public override string ToString() => Alias;

		public string RootPath
		{
			get
			{
				var settings = projMode?.b_12;
				if (settings == null)
					return null;
				return j22.d(settings, Alias, "ROOT");
			}
		}
	}

	/// <summary>
	/// Caches loaded BSPs per BspDescriptor descriptor for the lifetime of the project model. It also caches
	/// parsed EFP.xml files per path.
	/// </summary>
	private class BspPackageCache
	{
		public BspPackageCache()
		{
			m_Map = new Dictionary<BspDescriptor, LoadedBSP>();
			m_EflCache = new Dictionary<string, EflFile>();
		}

		/// <summary>
		/// Does nothing without a toolchain. A BSP is loaded once per descriptor, and a null load
		/// leaves the model unchanged.
		/// </summary>
		public void LoadBspInto(LoadedToolchain toolchain, BspDescriptor desc, bg3.g model)
		{
			if (toolchain == null)
				return;

			var bsp = m_Map.GetOrInsert(desc, key => th.r2.q1(toolchain, desc.ID, desc.Source));
			if (bsp == null)
				return;

			model.d = bsp;
			// Matches the target's MCU property to an MCU in the loaded BSP.
			model.i = bsp.FindMCUByID(model.dvo);
		}

		/// <summary>
		/// Returns the first framework in the folder's EFP.xml, or null when the file is absent.
		/// </summary>
		public EmbeddedFramework LoadFrameworkFile(string packageFolder)
		{
			string xmlPath = Path.Combine(packageFolder, "EFP.xml");
			if (!File.Exists(xmlPath))
				return null;
			EflFile entry;
			// A cached entry is reused only while the file's last write time is unchanged, so
			// edits force a reparse.
			if (m_EflCache.TryGetValue(xmlPath, out entry) && File.GetLastWriteTime(xmlPath) == entry.LastWriteTime)
				return entry.Framework;
			EmbeddedFramework ret = null;
			try
			{
				ret = XmlTools.LoadObject<EmbeddedFrameworkPackage>(xmlPath).Frameworks.FirstOrDefault();
			}
			catch (Exception ex)
			{
				hn2.p1.p(ex, "failed to load " + xmlPath);
			}
			// A failed parse is cached as null too, so the same unchanged broken file is not
			// parsed again.
			m_EflCache[xmlPath] = new EflFile { Framework = ret, LastWriteTime = File.GetLastWriteTime(xmlPath) };
			return ret;
		}

		private class EflFile
		{
			public EmbeddedFramework Framework;
			public DateTime LastWriteTime;
		}

		Dictionary<BspDescriptor, LoadedBSP> m_Map;
		Dictionary<string, EflFile> m_EflCache;
	}
}
