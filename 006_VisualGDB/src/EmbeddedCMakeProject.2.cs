/*
 * Adapts the base project to embedded CMake projects. BuildTargetModel sorts each build target by
 * its kind string into a configuration object stored in h1. A second pass links each target to its
 * BSP, test framework, frameworks and resources. ApplyBuildInfo, ApplyDebugInfo, path, visibility,
 * directory and copy logic then read those h1 objects, so they depend on the model having been
 * built first. AddPlatform and Reconfigure change project settings. Two nested helpers finish the
 * picture: FrameworkLoader caches BSPs by key and framework packages by file and write time, and
 * ItemViewFactory maps model objects to view nodes.
 */
using bl3;
using i2;
using l1;
using m2;
using o1;
using ox2;
using t5;
using v5;
using xj;
using ya2;
using yd2;
using System.Linq;
using MeldeTia.Tools;

internal partial class EmbeddedCMakeProject : ProjectBase {
  /// <summary>
  /// The loader and the view factory are created once per project, so the FrameworkLoader caches
  /// last as long as this instance.
  /// </summary>
  public EmbeddedCMakeProject(ProjectHost a, VisualGDB.VisualGDBProjectSettings2 b) : base(a, b) {
    this.frameworkLoader = new FrameworkLoader();
    this.itemViewFactory = new ItemViewFactory();
  }

  protected override CMakeEditManager CreateHost() { return new EmbeddedTargetNode(this); }

  /// <summary>
  /// This is a direct cast, so it throws InvalidCastException if r6 holds anything other than an
  /// EmbeddedTargetNode.
  /// </summary>
  public EmbeddedTargetNode Host { get { return (EmbeddedTargetNode)this.r6; } }

  /// <summary>
  /// Returns a default BspLocation, with a null project and null name, when the target, its dwf or
  /// its name is null, or when the BSP_ALIAS query returns null. Otherwise it pairs the alias with
  /// this project so RootPath can query it later.
  /// </summary>
  public BspLocation GetBspLocation(ProjectModel.BuildTarget a) {
    var name = a?.dwf?.name; if (name == null) return default(BspLocation);
    var b = mv1.d(this.f5, name, "BSP_ALIAS");
    if (b == null)
      return default(BspLocation);
    return new BspLocation(this, b);
  }

  /// <summary>
  /// Every failure, including a duplicate platform name or missing CMake settings, is caught and
  /// shown through MessageService.d1, so nothing reaches the caller. A null dialog result means the
  /// user cancelled.
  /// </summary>
  public void AddPlatform() {
    try {
      var a = VisualGDB.Common_GUI.WPF.Embedded.Classic.AddSimulationPlatformWindow.Run(
          cdb.Configurations.IsNullOrEmpty());
      if (a == null)
        return;
      // A null configuration list is replaced by a new list, and that list is what m1 receives at
      // the end.
      var c = cdb.Configurations ?? new System.Collections.Generic.List<VisualGDB.VisualGDBConfiguration>();
      // The duplicate check compares PlatformName with ==, which is ordinal and case-sensitive.
      if (c.FirstOrDefault(y => y.PlatformName == a.PlatformName) != null)
        throw new System.Exception("'" + a.PlatformName + "' already exists.");

      // d gathers names passed as the first array to b_2 and e those passed as the third. Both
      // stay empty unless the main platform is renamed.
      var d = new System.Collections.Generic.List<string>();
      var e = new System.Collections.Generic.List<string>();

      string f;
      // With no configurations, a main configuration is created first. Example: if
      // NewMainPlatformName is "X" and differs from ProjectBase.h, the main entry is named X,
      // ProjectBase.h goes into e and X into d. If it is null or equal to ProjectBase.h, the main
      // entry keeps that default name and neither list changes.
      if (c.Count == 0) {
        f = ProjectBase.h;
        if (a.NewMainPlatformName != null && a.NewMainPlatformName != ProjectBase.h) {
          f = a.NewMainPlatformName;
          e.Add(ProjectBase.h);
          d.Add(a.NewMainPlatformName);
        }
        c.Add(new VisualGDB.VisualGDBConfiguration { PlatformName = f });
      }

      // The as-cast yields null for non-CMake build settings, and that ends in the exception
      // below. The new toolchain is set on the Clone result, not on the object read from j.Build.
      var g = ((d72)this.cdd).j.Build as VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings;
      g = g?.Clone();
      if (g == null)
        throw new System.Exception("Failed to load CMake build settings");

      var h = g;
      h.ToolchainID = a.Toolchain.Key;

      // The debugger's program, arguments and working directory are given as
      // $(SelectedCMakeTarget...) macros rather than fixed paths. The Windows project override
      // added here is what HasWindowsProjectConfiguration detects.
      c.Add(new VisualGDB.VisualGDBConfiguration {
          PlatformName = a.PlatformName,
          ProjectSettingsOverride = new VisualGDB.Backend.Subsystems.Project.WindowsProjectSubsystemSettings(),
          BuildSettingsOverride = h,
          DebugSettingsOverride =
              new VisualGDB.Backend.Subsystems.Debugging.LocalDebugSubsystemSettings {
            LaunchGDBSettings =
                new VisualGDBProjectHelpers.GDBLaunchParametersNewInstance() {
              DebuggedProgram = "$(SelectedCMakeTarget)",
              ProgramArguments = "$(SelectedCMakeTargetArgs)",
              WorkingDirectory = "$(SelectedCMakeTargetLaunchDir)"
            },
          }
        });
      // The steps run in a fixed order: the new name joins d after any renamed main platform, the
      // list is stored through m1, then b_2 receives the name arrays.
      d.Add(a.PlatformName);
      this.m1(c);
      IdeHost.h2.a1.b2_2.b_2(d.ToArray(), null, e.ToArray(), null);
      MessageService.h("Added the '" + a.PlatformName + "' platform. Use Visual Studio Configuration Manager to select it.");
    } catch (System.Exception ex) { MessageService.d1(ex); }
  }

  /// <summary>
  /// A null target gives null. Otherwise items in x1 are matched by UniqueID, and a missing match
  /// throws instead of returning null.
  /// </summary>
  public ProjectItem FindTargetObject(ProjectModel.BuildTarget a) {
    if (a == null)
      return null;
    return this.x1.FirstOrDefault(y => y.h.UniqueID == a.UniqueID) ??
        throw new System.Exception("Could not find a target object for " + a.UniqueID);
  }

  /// <summary>
  /// After the base fills b, every ConfigurationBase target's attached resources contribute their
  /// source paths (res.d.c). These paths become ExtraDependencies, but only when CMakeInfo exists.
  /// </summary>
  protected override void ApplyBuildInfo(VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding b, ob3 a) {
    base.ApplyBuildInfo(b, a);
    var bspSourceFiles = new System.Collections.Generic.List<string>();
    foreach (var so in this.x1) {
      if (so.h.h1 is ProjectConfigurations.ConfigurationBase bsp && bsp.dvc != null)
        foreach (var res in bsp.dvc)
          bspSourceFiles.Add(res.d.c);
    }

    if (b.CMakeInfo != null) {
      var ext = new VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo.EmbeddedCMakeExtension();
      b.CMakeInfo.ShowMemoryUsageOutput = true;
      b.CMakeInfo.Extension = ext;
      b.CMakeInfo.ExtraDependencies = bspSourceFiles.ToArray();
      // Startup references need the startup item q2.h to have a non-null dependency list j1.b. The
      // BSP and test framework come from fields b and c that BuildTargetModel's second pass sets
      // on FileConfiguration2 targets.
      if (this.q2?.h?.j1?.b != null) {
        ext.StartupTargetReference = new VisualGDB.Backend.Subsystems.CMakeTargetReference(this.q2.h);
        if (this.q2.h?.h1 is ProjectConfigurations.FileConfiguration2 startup) {
          if (((ProjectConfigurations.ConfigurationBase)startup).b != null)
            ext.BSPReference = new VisualGDB.Backend.Subsystems.CMakeTargetReference(((ProjectConfigurations.ConfigurationBase)startup).b);
          if (startup.c != null)
            ext.TestFWReference = new VisualGDB.Backend.Subsystems.CMakeTargetReference(startup.c);
        }
      }
    }

    // The linker script is applied even when CMakeInfo is null, but only for a non-empty
    // LINKER_SCRIPT value on the startup executable.
    if (this.q2?.h?.h1 is ProjectConfigurations.FileConfiguration2 exe && !string.IsNullOrEmpty(exe.d))
      b.KnownLinkerScript = new VisualGDB.Backend.Subsystems.LinkerScriptInfo(exe.d, null);
  }


  /// <summary>
  /// Libraries are filled only when the extension is the EmbeddedCMakeExtension that ApplyBuildInfo
  /// installs. Each dependency contributes c.c_2, and null entries are dropped.
  /// </summary>
  protected override void ApplyDebugInfo(VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging c, ob3 b,
                              ProjectItem a) {
    base.ApplyDebugInfo(c, b, a);
    if (a.h?.j1?.b != null &&
        c.CMakeInfo?.Extension is VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo.EmbeddedCMakeExtension
            extB)
      extB.AllReferencedLibraries =
          a.h.j1.b.Select(x => x.c?.c_2).WhereNotNullArray().ToArray();
  }

  /// <summary>
  /// A null target or null v makes the comparison false.
  /// </summary>
  protected override bool IsFindBspStep(ProjectModel.BuildTarget a) { return a?.v?.dvw.a.StatementName == "find_bsp"; }

  /// <summary>
  /// Sets a to whether the BSP's coverage property was already on, and turns it on if not. The
  /// property may be a z11.n string, where "1" means on, or a z11.g boolean; any other type throws.
  /// Example: n.n is "0", so a becomes false and n.n is set to "1". The startup target from
  /// i6(true) must have a linked BSP.
  /// </summary>
  public void EnsureCoverageEnabled(out bool a) {
    var s = this.i6(true);
    if (!(s?.h?.h1 is ProjectConfigurations.ConfigurationBase bsp) || bsp.b == null)
      throw new System.Exception("Failed to locate the BSP target for the startup target");
    var bb = bsp.b;
    var c = this.Host.GetTargetProperties(bb);
    var d = c.o("cc.instrumentation.coverage", true);
    if (d is z11.n n) {
      a = n.n == "1";
    } else if (d is z11.g z) {
      a = z.g_2;
    } else
      throw new System.Exception("Unexpected property type: " + d?.GetType());

    if (!a) {
      if (d is z11.n n2) {
        n2.n = "1";
      } else if (d is z11.g z2) {
        z2.g_2 = true;
      }
    }
  }

  /// <summary>
  /// For a shown BSP (k true), files under its root bsp.l become ${BSP_ROOT}-relative with forward
  /// slashes. Example: root C:\B and file C:\B\src\x.c give ${BSP_ROOT}/src/x.c. Other paths go to
  /// f5.a.c, then to the base.
  /// </summary>
  public override string GetPortablePath(ProjectModel.BuildTarget b, wu c, bool a = false) {
    if (b?.h1 is ProjectConfigurations.LoadedConfiguration bsp && bsp.k) {
      var e = System.IO.Path.GetFullPath(c.c);
      var f = System.IO.Path.GetFullPath(bsp.l);
      if (e.StartsWith(f, System.StringComparison.InvariantCultureIgnoreCase))
        return "${BSP_ROOT}" + e.Substring(f.Length).Replace('\\', '/');
    }

    return this.f5?.a?.c(c.c) ?? base.GetPortablePath(b, c, a);
  }

  /// <summary>
  /// Falls back to the enum's default value when any link in the chain is null.
  /// </summary>
  public BSPEngine.ToolchainSubtype BspToolchainSubtype {
    get { return this.cdd?.l2?.BSPToolchain?.Toolchain?.Subtype ?? default(BSPEngine.ToolchainSubtype); }
  }

  public string GnuTargetId { get { return this.cdd?.l2?.BSPToolchain?.Toolchain?.GNUTargetID; } }

  /// <summary>
  /// True when any configuration carries a WindowsProjectSubsystemSettings override; a null
  /// Configurations list gives false.
  /// </summary>
  public bool HasWindowsProjectConfiguration {
    get {
      return this.w.Configurations?.FirstOrDefault(x => x.ProjectSettingsOverride is VisualGDB
                                                         .Backend.Subsystems.Project
                                                         .WindowsProjectSubsystemSettings) !=
             null;
    }
  }

  /// <summary>
  /// The method makes two passes over the targets. The first indexes each by name, where a later
  /// duplicate name overwrites the earlier entry, and sets h1 from the kind string; unknown kinds
  /// leave h1 untouched. The second links targets to each other. Any exception is logged and the
  /// base model is returned.
  /// </summary>
  protected override ProjectItem BuildTargetModel(ProjectModel d, bool b, BuildRequest2 a, bp1 c) {
    try {
      var f = d.b.ToArray();
      var projects = new System.Collections.Generic.Dictionary<string, ProjectModel.BuildTarget>();
      foreach (var i in f) {
        projects[i.dwf.name] = i;
        switch (i.v.d?.g.f) {
        case "bsp":
        case "standalone_bsp": {
          // A non-empty CONFIGURABLE_PROJECT makes a ManagedConfiguration, which Reconfigure looks
          // for. Otherwise a LoadedConfiguration takes its root from SOURCE and EXPLICIT_LOCATION.
          var activeProjectID = mv1.a(this.f5, i.dwf.name, "CONFIGURABLE_PROJECT");
          ProjectConfigurations.LoadedConfiguration h;
          if (activeProjectID != null && activeProjectID != "") {
            h = new ProjectConfigurations.ManagedConfiguration {
              a = activeProjectID,
              c = mv1.a(this.f5, i.dwf.name, "CONFIGURATOR_ID"),
              b = mv1.a(this.f5, i.dwf.name, "GENERATED_PROJECT_PROFILE")
            };
          } else {
            h = new ProjectConfigurations.LoadedConfiguration {
              l = mv1.a(this.f5, i.dwf.name, "SOURCE"),
              dvd = mv1.a(this.f5, i.dwf.name, "EXPLICIT_LOCATION")
            };
          }
          // Coverage is on only for the exact value "1". The exclusion list splits on ';', so
          // "a;b" gives ["a","b"], and a missing value leaves it null.
          h.g = mv1.a(this.f5, i.dwf.name, "COVERAGE_ENABLED") == "1";
          h.e = mv1.a(this.f5, i.dwf.name, "TARGETS_EXCLUDED_FROM_COVERAGE")
                   ?.Split(new char[] { ';' });
          h.m = mv1.a(this.f5, i.dwf.name, "MCU");
          ((ProjectConfigurations.ConfigurationBase)h).b = i;
          h.c = this.cdd?.l2;

          // A BSP is loaded only when ID is non-empty. The cache key combines ID and SOURCE, so
          // targets sharing both reuse one loaded BSP.
          var q = new BspKey(mv1.a(this.f5, i.dwf.name, "ID"),
                                  mv1.a(this.f5, i.dwf.name, "SOURCE"));
          if (!string.IsNullOrEmpty(q.a))
            this.frameworkLoader.LoadBspForToolchain(this.cdd?.l2?.BSPToolchain, q, h);
          i.h1 = h;
          break;
        }
        case "testfw":
          i.h1 = new ProjectConfigurations.TestConfiguration {
            d = mv1.c(this.f5, i.dwf.name, "FRAMEWORK_ID"),
          };
          ((ProjectConfigurations.TestConfiguration)i.h1).b = IdeHost.w(((ProjectConfigurations.TestConfiguration)i.h1).d, out ((ProjectConfigurations.TestConfiguration)i.h1).a);
          break;
        // NullIfEmpty turns empty linker script values into null.
        case "bsp_exe":
          i.h1 = new ProjectConfigurations.FileConfiguration2 {
            d = mv1.d(this.f5, i.dwf.name, "LINKER_SCRIPT").NullIfEmpty(),
            a = mv1.d(this.f5, i.dwf.name, "EXPLICIT_LINKER_SCRIPT").NullIfEmpty(),
          };
          break;
        case "bsp_lib":
          i.h1 = new ProjectConfigurations.BasicConfiguration {};
          break;
        case "bsp_framework":
          i.h1 = new ProjectConfigurations.EmbeddedConfiguration {
            d = mv1.c(this.f5, i.dwf.name, "FRAMEWORK_ID"),
            c = sy<VisualGDB.Backend.Embedded.CMake.EmbeddedFrameworkType>.c(mv1.c(this.f5, i.dwf.name, "FRAMEWORK_TYPE")).GetValueOrDefault(),
            a = mv1.c(this.f5, i.dwf.name, "FRAMEWORK_CAPTION"),
          };
          break;
        // Two different fields are named a here. The caption goes to the EmbeddedConfiguration
        // base field and the location to FrameworkReference's own a. The second pass loads EFP.xml
        // from that location, and GetItemDirectory returns it.
        case "standalone_framework": {
          var fr = new ProjectConfigurations.FrameworkReference {
            d = mv1.c(this.f5, i.dwf.name, "FRAMEWORK_ID"),
          };
          ((ProjectConfigurations.EmbeddedConfiguration)fr).a = mv1.c(this.f5, i.dwf.name, "FRAMEWORK_CAPTION");
          fr.a = mv1.c(this.f5, i.dwf.name, "FRAMEWORK_LOCATION");
          i.h1 = fr;
          break;
        }
        case "auxiliary_exe_output":
          i.h1 = new ProjectConfigurations.AuxiliaryExecutableTarget {};
          break;
        case "resource_header":
          i.h1 = new ProjectConfigurations.ResourceHeaderTarget {};
          break;
        case "resource_object":
          i.h1 = new ProjectConfigurations.ResourceObjectTarget {};
          break;
        case "embedded_target":
          i.h1 = new ProjectConfigurations.EmbeddedTargetReference {
            a = mv1.b(this.f5, i.dwf.name, "SOURCE_TARGET")
          };
          break;
        }

        // IS_DUMMY is read for every ConfigurationBase, whatever its kind.
        if (i.h1 is ProjectConfigurations.ConfigurationBase bsp)
          bsp.a = mv1.d(this.f5, i.dwf.name, "IS_DUMMY") == "1";
      }

      // This pass runs only after every h1 is set, so a dependency's configuration is known
      // regardless of target order.
      foreach (var i in f) {
        if (i.h1 is ProjectConfigurations.ConfigurationBase t) {
          if (i?.j1?.b != null)
            foreach (var j in i.j1.b) {
              // A dependency with a LoadedConfiguration becomes t.b, the BSP; if there are
              // several, the last one wins. Embedded configurations also register in that BSP's
              // list i. A test framework dependency is kept in c only for executables.
              if (j.c?.h1 is ProjectConfigurations.LoadedConfiguration fw) {
                t.b = j.c;
                if (t is ProjectConfigurations.EmbeddedConfiguration)
                  fw.i.Add(i);
              } else if (j.c?.h1 is ProjectConfigurations.TestConfiguration) {
                if (t is ProjectConfigurations.FileConfiguration2)
                  ((ProjectConfigurations.FileConfiguration2)t).c = j.c;
              }
            }

          // A FrameworkReference with a location is loaded from disk. Otherwise an embedded
          // configuration with a BSP and an ID is resolved by type: BSP searches the BSP's
          // Frameworks by ClassID or ID, and EFP asks IdeHost.d.d1.
          if (t is ProjectConfigurations.FrameworkReference fw2 && !fw2.a.IsNullOrEmpty())
            fw2.b = this.frameworkLoader.LoadFramework(fw2.a);
          else if (t is ProjectConfigurations.EmbeddedConfiguration t3 && t.b?.h1 is ProjectConfigurations.LoadedConfiguration fw3 && t3.d != null) {
            if (t3.c == VisualGDB.Backend.Embedded.CMake.EmbeddedFrameworkType.BSP) {
              t3.b = fw3.b?.BSP?.Frameworks?.FirstOrDefault(x => x.ClassID == t3.d ||
                                                                 x.ID == t3.d);
            } else if (t3.c == VisualGDB.Backend.Embedded.CMake.EmbeddedFrameworkType.EFP) {
              t3.b = IdeHost.d.d1(t3.d);
            }
          }

          // REFERENCED_RESOURCES lists resource target names separated by ';'. Names without a
          // SOURCE_FILE are dropped, and Target is null for names absent from projects. Example:
          // "r1;r2" where only r1 has SOURCE_FILE gives one entry, and dvc is set only when one or
          // more remain.
          var resources = mv1.d(this.f5, i.dwf.name, "REFERENCED_RESOURCES")?.Trim().NullIfEmpty();
          if (resources != null) {
            var rmt = new qd3(i.p, xj.a);
            var sources = new System.Collections.Generic.List<SourceFileEntry2>();
            foreach (var j in resources.Split(new char[] { ';' })) {
              SourceFileEntry2 v = null;
              var k = mv1.b(this.f5, j, "SOURCE_FILE");
              if (!string.IsNullOrEmpty(k)) {
                // SOURCE_FILE is resolved relative to this target's directory i.p through qd3.
                v = new SourceFileEntry2 {
                  Name = j,
                  FullPath = rmt.g(PathUtils.e(k)).c,
                  Owner = i,
                  Target = projects.GetOrDefault(j),
                  HeaderFile = mv1.b(this.f5, j, "RESOURCE_HEADER"),
                  Section = mv1.b(this.f5, j, "SECTION"),
                };
              }

              if (v?.Owner != null)
                sources.Add(v);
            }

            if (sources.Count > 0)
              t.dvc = sources.ToArray();
          }
        }

        // SOURCE_TARGET is resolved against the first-pass name index; an unknown name leaves b
        // null.
        if (i.h1 is ProjectConfigurations.EmbeddedTargetReference it) {
          if (!string.IsNullOrEmpty(it.a))
            it.b = projects.GetOrDefault(it.a);
        }
      }

      // The cache is replaced only when h_2 does not return true for this model, and its flag a is
      // then brought in line with b.
      if ((this.m_2 as ModelCache)?.h_2(d) != true)
        this.m_2 = new ModelCache(this, d);
      var o = (this.m_2 as ModelCache);
      if (o.a != b)
        o.a = b;

      return this.j2();
    } catch (System.Exception ex) {
      eo2.x.n(ex, "Failed to build Embedded CMake target model");
      return base.BuildTargetModel(d, b, a, c);
    }
  }

  /// <summary>
  /// With no target given, the first target in k2 with a ManagedConfiguration is used. The
  /// configurator is found by ext.c (CONFIGURATOR_ID) and run, then a6(false) runs before success
  /// is reported. Failures throw to the caller.
  /// </summary>
  public void Reconfigure(bool a, ProjectModel.BuildTarget b = null) {
    b = b ?? this.k2.FirstOrDefault(x => x.h1 is ProjectConfigurations.ManagedConfiguration);
    if (!(b?.h1 is ProjectConfigurations.ManagedConfiguration ext))
      throw new System.Exception($"Failed to load the externally configurable project information");
    
    var configurator = IdeHost.h2.h1.e(ext.c);
    if(configurator == null)
      throw new System.Exception($"Failed to locate the external configurator");
    
    configurator.b(ext, a);
    
    this.a6(false);
    
    MessageService.h($"The project structure has been updated successfully.");
  }

  /// <summary>
  /// The base can veto first. A LoadedConfiguration is shown only when k is set, other embedded
  /// configurations are hidden, and everything else is shown.
  /// </summary>
  public override bool ShouldShowItem(
      SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode a) {
    if (!base.ShouldShowItem(a))
      return false;
    if (a.g is ProjectModel.BuildTarget q) {
      if (q.h1 is ProjectConfigurations.LoadedConfiguration bsp)
        return bsp.k;
      if (q.h1 is ProjectConfigurations.EmbeddedConfiguration f)
        return false;
    }

    return true;
  }

  /// <summary>
  /// Hides embedded configurations except FrameworkReference and a LoadedConfiguration with k true;
  /// everything else is left to the base.
  /// </summary>
  public override bool IsItemVisible(INamedResource a) {
    if (a is ProjectModel.BuildTarget p && p.h1 is ProjectConfigurations.EmbeddedConfiguration f && !(f is ProjectConfigurations.FrameworkReference) && !(f is ProjectConfigurations.LoadedConfiguration { k: true }))
      return false;
    return base.IsItemVisible(a);
  }

  /// <summary>
  /// The two fixed templates carry CMake text and source with $$TARGETNAME$$ and $$TARGETSOURCES$$
  /// placeholders. Items from w6 follow, and the unit test item is added only when feature switch e
  /// is on, with false as its default.
  /// </summary>
  public override VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item[] GetAddItemTemplates() {
    var ret = new System.Collections.Generic.List<
        VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item>() {
      new VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item {
        Name = "Embedded Executable",
        FileNameBase = "Executable",
        Type = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.ItemType.Executable,
        Tag = new xi {
          b = "add_bsp_based_executable(NAME $$TARGETNAME$$\r\n\tSOURCES $$TARGETSOURCES$$\r\n\tGENERATE_BIN\r\n\tGENERATE_MAP)",
          c = "int main()\n{\n\tasm(\"nop\");\n\t//TODO: add your logic here\n\treturn 0;\n}\n"
        }
      },
      new VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item {
        Name = "Embedded Static Library",
        FileNameBase = "StaticLibrary",
        Type =
            VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.ItemType.StaticLibrary,
        Tag = new xi {
          b = "add_bsp_based_library(NAME $$TARGETNAME$$\r\n\tSOURCES $$TARGETSOURCES$$)",
          c = "int $$TARGETNAME$$Function()\n{\n\treturn 123;\n}\n",
          a =
              "#pragma once\r\n\r\n#ifdef __cplusplus\r\nextern \"C\"\r\n{\r\n#endif\r\n\r\nint $$TARGETNAME$$Function();\r\n\r\n#ifdef __cplusplus\r\n}\r\n#endif\r\n\r\n"
        },
      }
    };
    ret.AddRange(this.w6());
    if (FeatureFlags.a(FeatureFlags.FeatureSwitch.e, false))
      ret.Add(new VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item {
        Name = "Unit Test Executable",
        FileNameBase = "TestExecutable",
        Type = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.ItemType.UnitTest,
        Tag = new gq3(this.OnUnitTestCreated)
      });
    return ret.ToArray();
  }

  /// <summary>
  /// A shown BSP returns its root l. A FrameworkReference returns its location or throws. An
  /// executable or library returns the folder of v.c.a when known. All other targets go to the
  /// base.
  /// </summary>
  public override string GetItemDirectory(ProjectModel.BuildTarget a, string c, bool b) {
    if (a.h1 is ProjectConfigurations.LoadedConfiguration bsp && bsp.k)
      return bsp.l;
    if (a.h1 is ProjectConfigurations.FrameworkReference fr) {
      return fr.a ?? throw new System.Exception("Could not locate the directory for " + a.dwf.name);
    }
    if (a.h1 is ProjectConfigurations.FileConfiguration2 lib || a.h1 is ProjectConfigurations.BasicConfiguration) {
      if (a.v?.c.a != null)
        return System.IO.Path.GetDirectoryName(a.v.c.a);
    }

    return base.GetItemDirectory(a, c, b);
  }

  /// <summary>
  /// Only loaded or embedded configurations are editable; every other node, including non-target
  /// nodes, returns false.
  /// </summary>
  public override bool IsEditableItem(
      SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode a) {
    if (a.g is ProjectModel.BuildTarget q) {
      if (q.h1 is ProjectConfigurations.LoadedConfiguration || q.h1 is ProjectConfigurations.EmbeddedConfiguration)
        return true;
    }

    return false;
  }

  /// <summary>
  /// Finds the item's BSP, then the first executable whose BSP is the same one. The file named
  /// a.v1.e is copied into that executable's directory exe.p, after the user confirms. Declining
  /// throws OperationCanceledException. Confirming overwrites any existing copy, adds it to the
  /// executable and opens it in the editor.
  /// </summary>
  public override void CopyItemToProject(
      SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode a) {
    var bsp =
        ((a.g as ProjectModel.BuildTarget)?.h1 as ProjectConfigurations.ConfigurationBase)?.b ?? throw new System.Exception("Failed to locate the BSP corresponding to " + a.l);
    var exe = this.k2.FirstOrDefault(x => x.h1 is ProjectConfigurations.FileConfiguration2 il && ((ProjectConfigurations.ConfigurationBase)il).b == bsp) ?? throw new System.Exception("No executables reference " + bsp.dwf.name);
    var absBSPPath = System.IO.Path.GetFullPath(exe.p);
    var c = System.IO.Path.Combine(absBSPPath, a.v1.e);
    string overwriteString = null;
    if (System.IO.File.Exists(c))
      overwriteString = "\r\nTHE ORIGINAL CONTENTS OF " + c + " WILL BE OVERWRITTEN.";
    if (!MessageService.v(a.v1.e + " will be copied to " + absBSPPath +
               " and added directly to " + exe.dwf.name +
               " so that you can edit it." + overwriteString +
               "\r\nThe original file will be excluded from building. Proceed?"))
      throw new System.OperationCanceledException();
    System.IO.File.Copy(a.l, c, true);
    // The pk2 object is disposed as soon as AddSourceFiles returns.
    using (var pk = new pk2()) {
      this.Host.AddSourceFiles(exe, new wu[] { new qd3(exe.p, xj.d).g(a.v1.e) }, pk, null, n02.b);
    }

    IdeHost.h2.a1.g1_2(c, -1, -1, EditorFlags.e);
  }

  /// <summary>
  /// Passes the created test's final name and location to Host.x.
  /// </summary>
  private void OnUnitTestCreated(VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.RunResult a) {
    this.Host.x(a.FinalName, a.Location);
  }

  /// <summary>
  /// FrameworkReference is tested before EmbeddedConfiguration because it is also one, as the cast
  /// in BuildTargetModel shows, so swapping those cases would send packages to FrameworkItem.
  /// Targets with any other or null h1 get a BspNodeBase.
  /// </summary>
  private class ItemViewFactory : global::ItemViewFactory {
    public override IProjectNode2 CreateView(ProjectBase a, BuildRequest3 b) {
      var c = (EmbeddedCMakeProject)a;
      switch (b) {
      case ComponentConfig r: return new BspItem(a, r);
      case ProjectModel.BuildTarget t:
        switch (t.h1) {
        case ProjectConfigurations.FrameworkReference p: return new PackageItem(c, t);
        case ProjectConfigurations.EmbeddedConfiguration h: return new FrameworkItem(c, t);
        case ProjectConfigurations.FileConfiguration2 e: return new h32(c, t, false);
        default: return new BspNodeBase(a, t, false);
        }
      case ProjectModel.ProjectNode2 d: return new ItemGrouper(a, d);
      case ProjectModel.TargetReference b1: return new SourceFileItem(a, b1);
      case j63 i32: return new ToolItem(a, i32, this);
      case SourceFileEntry2 fb: return new EmbeddedResourceItem(c, fb);
      case wx1 e: return new ActionItem(a, e, this);
      case ProjectReference de: return new LinkerScriptItem(c, de);
      default: return base.CreateView(a, b);
      }
    }
  }

  public partial struct BspLocation {
    /// <summary>
    /// Holds the project and the BSP alias. A default instance has both null, so RootPath returns
    /// null and ToString returns null.
    /// </summary>
    public BspLocation(EmbeddedCMakeProject b, string a) {
      this.a = b;
      this.b = a;
    }
    public string RootPath {
      get {
        var a = this.a?.f5;
        if (a == null)
          return null;
        // The root is queried from the project's f5 using the alias and the key "ROOT".
        return mv1.a(a, this.b, "ROOT");
      }
    }

    public override string ToString() { return this.b; }
  }

  private partial class FrameworkLoader {
    /// <summary>
    /// d caches loaded BSPs by BspKey, and f caches framework files by full path together with
    /// their last write time.
    /// </summary>
    public FrameworkLoader() {
      this.d = new System.Collections.Generic.Dictionary<BspKey, BSPEngine.LoadedBSP>();
      this.f = new System.Collections.Generic.Dictionary<string, bpz>();
    }

    /// <summary>
    /// A null toolchain does nothing. GetOrInsert loads through IdeHost.d.v1 only for a key not
    /// already held. On success the configuration gets the BSP and the MCU matching its m value.
    /// </summary>
    public void LoadBspForToolchain(BSPEngine.LoadedToolchain b, BspKey c, ProjectConfigurations.LoadedConfiguration a) {
      if (b == null)
        return;
      var bsp = this.d.GetOrInsert(c, x => IdeHost.d.v1(b, x.a, x.b));
      if (bsp == null)
        return;
      
      a.b = bsp;
      a.d = bsp.FindMCUByID(a.m);
    }

    /// <summary>
    /// Looks for EFP.xml inside the given folder; a missing file gives null and is not cached. A
    /// cached entry is reused only while the file's write time is unchanged. A load error is
    /// logged, and null is cached with the current time, so a broken file is not reparsed until it
    /// changes. Only the package's first framework is returned.
    /// </summary>
    public BSPEngine.EmbeddedFramework LoadFramework(string a) {
      string fn;
      fn = System.IO.Path.Combine(a, "EFP.xml");
      if (!System.IO.File.Exists(fn))
        return null;

      if (this.f.TryGetValue(fn, out var cached) && System.IO.File.GetLastWriteTime(fn) == cached.b)
        return cached.a;

      var value = (BSPEngine.EmbeddedFramework) null;
      try {
        value = BSPEngine.XmlTools.LoadObject<BSPEngine.EmbeddedFrameworkPackage>(fn)
                        .Frameworks.FirstOrDefault();
      } catch (System.Exception ex) { eo2.x.n(ex, "failed to load " + fn); }

      this.f[fn] =
          new bpz() { a = value, b = System.IO.File.GetLastWriteTime(fn) };
      return value;
    }
  }
}
