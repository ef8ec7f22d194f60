/*
 * Builds and edits an embedded CMake project model. BuildTargetModel reads per-target properties
 * through vq3 lookups, keyed by target name and a property name such as "SOURCE" or
 * "FRAMEWORK_ID". It stores a typed descriptor in each ProjectNode's g1 according to the target
 * kind, then links those descriptors to the BSP, test framework and resources they reference.
 * NodeFactory, the build and debug info methods and the visibility, removal and directory rules
 * all branch on those g1 descriptor types. BspCache keeps loaded BSPs and EFP.xml frameworks
 * across model rebuilds, and the other methods add a simulation platform, turn on coverage
 * instrumentation or copy a framework file into an executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;

internal class EmbeddedCMakeProject : ProjectBase
{
	/// <summary>
	/// Created once in the constructor and kept for the project's lifetime, so BSPs and frameworks
	/// loaded during one BuildTargetModel call are reused by later calls.
	/// </summary>
	private readonly BspCache bspCache;

	/// <summary>
	/// Pairs a project with a BSP alias string. A default instance has a null project and a null
	/// alias, so BspRootPath and ToString both return null for it.
	/// </summary>
	public struct BspAlias
	{
		public BspAlias(EmbeddedCMakeProject a, string b)
		{
			this.project = a;
			this.alias = b;
		}

		public override string ToString()
		{
			return this.alias;
		}

		public string BspRootPath
		{
			get
			{
				jj1 a = this.project?.b;
				string result;
				if (a == null)
				{
					result = null;
				}
				else
				{
					// Passes the alias, not a target name, as the first key together with "ROOT",
					// using the same lookup that BuildTargetModel uses for per-target properties.
					result = vq3.d(a, this.alias, "ROOT");
				}
				return result;
			}
		}

		private readonly EmbeddedCMakeProject project;

		private readonly string alias;
	}

	// Nested Types
	private class NodeFactory : ResolverFactoryBase
	{
		/// <summary>
		/// Checks run in order and the first match wins. A ProjectNode is dispatched by its g1
		/// descriptor: rm2.b is tested before rm2.m and rm2.l, and any other descriptor, including
		/// null, falls through to pi2. Target types not listed here go to the base factory.
		/// </summary>
		public override BindResult Resolve(ProjectBase b, Target a)
		{
			EmbeddedCMakeProject j = (EmbeddedCMakeProject)b;

			if (a is ed1)
			{
				var c = (ed1)a;

				return new qz1(b, c);
			}
			else if (a is ProjectNode)
			{
				var c = (ProjectNode)a;
				if (c.g1 is rm2.b)
				{
					return new gy2(j, c);
				}
				else if (c.g1 is rm2.m)
				{
					return new fy2(j, c);
				}
				else if (c.g1 is rm2.l)
				{
					return new uw(j, c, false);
				}
				return new pi2(b, c, false);
			}
			else if (a is k12.n)
			{
				var c = (k12.n)a;
				return new bj(b, c);
			}
			else if (a is k12.z)
			{
				var c = (k12.z)a;
				return new f83(b, c);
			}
			else if (a is ty2)
			{
				var c = (ty2)a;
				return new lk(b, c, this);
			}
			else if (a is qs1)
			{
				var c = (qs1)a;
				return new y82(j, c);
			}
			else if (a is yl)
			{
				var c = (yl)a;
				return new jo(b, c, this);
			}
			else if (a is jp1)
			{
				var c = (jp1)a;
				return new zv2(j, c);
			}

			return base.Resolve(b, a);
		}
	}

	public EmbeddedCMakeProject(ProjectHost a, VisualGDB.VisualGDBProjectSettings2 b)
		: base(a, b)
	{
		this.bspCache = new BspCache();
		l = new NodeFactory();
	}

	protected override kw2 CreateModel()
	{
		return new mo1(this);
	}

	public mo1 ProjectModel
	{
		get
		{
			// Throws InvalidCastException if w2 holds anything other than an mo1, such as the one
			// CreateModel returns.
			return (mo1)this.w2;
		}
	}

	/// <summary>
	/// Returns default(BspAlias) when the node, its b, its name or its BSP_ALIAS property is null.
	/// Callers can detect that case by a null ToString or BspRootPath.
	/// </summary>
	public BspAlias GetBspAlias(ProjectNode a)
	{
		string text = (a != null) ? a.b?.name : null;
		string text2;
		if (text == null)
		{
			text2 = null;
		}
		else
		{
			text2 = vq3.b(this.b, text, "BSP_ALIAS");
		}
		BspAlias result;
		if (text2 == null)
		{
			result = default(BspAlias);
		}
		else
		{
			result = new BspAlias(this, text2);
		}
		return result;
	}

	/// <summary>
	/// When the list is empty, a main configuration named ProjectBase.f4 is created first. If
	/// NewMainPlatformName is given and differs from f4, that name is used instead, f4 is recorded
	/// as renamed and the new name as added. The chosen platform is then appended with three
	/// overrides: Windows project settings, CMake build settings using the picked toolchain, and a
	/// local debugger that launches the selected CMake target. Every exception, including a
	/// duplicate name, is reported through rq3.b rather than propagated.
	/// </summary>
	public void AddSimulationPlatform()
	{
		try
		{
			var platform = VisualGDB.Common_GUI.WPF.Embedded.Classic.AddSimulationPlatformWindow.Run(cdj.Configurations.IsNullOrEmpty());
			if (platform == null)
				return;
			// When Configurations is null, the new list is the one handed to this.r below, so the
			// result is still saved.
			var list = cdj.Configurations ?? new List<VisualGDB.VisualGDBConfiguration>();
			if (list.FirstOrDefault(p => p.PlatformName == platform.PlatformName) != null)
				throw new Exception("'" + platform.PlatformName + "' already exists.");

			List<string> added = new List<string>();
			List<string> renamed = new List<string>();

			string mainPlatformName;
			if (list.Count == 0)
			{
				mainPlatformName = ProjectBase.f4;
				if (platform.NewMainPlatformName != null && platform.NewMainPlatformName != ProjectBase.f4)
				{
					mainPlatformName = platform.NewMainPlatformName;
					renamed.Add(ProjectBase.f4);
					added.Add(platform.NewMainPlatformName);
				}
				list.Add(new VisualGDB.VisualGDBConfiguration
				{
					PlatformName = mainPlatformName,
				});
			}

			var msettings = (((PathMapperBase)cdl).s.Build as CMakeBuildSubsystemSettings)?.Clone();
			// This is reached when the current build settings are not CMakeBuildSubsystemSettings.
			if (msettings == null)
				throw new Exception("Failed to load CMake build settings");
			var newSettings = msettings as CMakeBuildSubsystemSettings;
			newSettings.ToolchainID = platform.Toolchain.Key;

			list.Add(new VisualGDB.VisualGDBConfiguration
			{
				PlatformName = platform.PlatformName,
				ProjectSettingsOverride = new VisualGDB.Backend.Subsystems.Project.WindowsProjectSubsystemSettings(),
				BuildSettingsOverride = newSettings,
				DebugSettingsOverride = new VisualGDB.Backend.Subsystems.Debugging.LocalDebugSubsystemSettings
				{
					LaunchGDBSettings = new VisualGDBProjectHelpers.GDBLaunchParametersNewInstance
					{
						DebuggedProgram = "$(SelectedCMakeTarget)",
						ProgramArguments = "$(SelectedCMakeTargetArgs)",
						WorkingDirectory = "$(SelectedCMakeTargetLaunchDir)",
					},
				},
			});

			added.Add(platform.PlatformName);

			// this.r receives the whole updated list, including any main configuration created
			// above.
			this.r(list);

			df.k1.j_2.u.b(added.ToArray(), null, renamed.ToArray(), null);
			rq3.k("Added the '" + platform.PlatformName + "' platform. Use Visual Studio Configuration Manager to select it.");
		}
		catch (Exception de)
		{
			rq3.b(de);
		}
	}

	/// <summary>
	/// Searches u7 linearly, comparing each entry's f1.UniqueID with the node's. A null node
	/// returns null, but a non-null node with no match throws.
	/// </summary>
	public wl3 FindTargetObject(ProjectNode a)
	{
		wl3 result;
		if (a == null)
		{
			result = null;
		}
		else
		{
			wl3 wl = (wl3)null;
			foreach (var c in this.u7)
				if (c.f1.UniqueID == a.UniqueID)
				{
					wl = c; break;
				}
			if (wl == null)
				throw new Exception("Could not find a target object for " + a.UniqueID);
			result = wl;
		}
		return result;
	}

	protected override void PopulateBuildInfo(VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding a, xp b)
	{
		base.PopulateBuildInfo(a, b);
		// Collects the dz.e.t value of every resource referenced by any target whose descriptor
		// derives from rm2.h. These values become the CMake ExtraDependencies.
		List<string> j = new List<string>();
		foreach (wl3 target in this.u7)
		{
			rm2.h cp = target.f1.g1 as rm2.h;
			if (cp != null && cp.b != null)
			{
				qs1[] b2 = cp.b;
				foreach (qs1 dz in b2)
				{
					j.Add(dz.e.t);
				}
			}
		}
		// The extension, the memory-usage flag and the dependencies are set only when CMakeInfo
		// exists. The linker script further down is set even without it.
		if (a.CMakeInfo != null)
		{
			var embeddedCMakeExtension = new VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo.EmbeddedCMakeExtension();
			a.CMakeInfo.ShowMemoryUsageOutput = true;
			a.CMakeInfo.Extension = embeddedCMakeExtension;
			a.CMakeInfo.ExtraDependencies = j.ToArray();
			// The target in w3 is published only when its f1.h.b is non-null. Its BSP and
			// test-framework links are added only when its descriptor is an rm2.l.
			if (this.w3?.f1?.h?.b != null)
			{
				embeddedCMakeExtension.StartupTargetReference = new VisualGDB.Backend.Subsystems.CMakeTargetReference(this.w3.f1);
				rm2.l l = this.w3.f1?.g1 as rm2.l;
				if (l != null)
				{
					if (((rm2.h)l).c != null)
					{
						embeddedCMakeExtension.BSPReference = new VisualGDB.Backend.Subsystems.CMakeTargetReference(((rm2.h)l).c);
					}
					if (l.a != null)
					{
						embeddedCMakeExtension.TestFWReference = new VisualGDB.Backend.Subsystems.CMakeTargetReference(l.a);
					}
				}
			}
		}
		// Empty strings are skipped here as well. BuildTargetModel already turns an empty
		// LINKER_SCRIPT into null.
		rm2.l l2 = this.w3?.f1?.g1 as rm2.l;
		string a2;
		if (l2 == null)
		{
			a2 = null;
		}
		else
		{
			a2 = l2.d;
		}
		string text = a2;
		if (!string.IsNullOrEmpty(text))
		{
			a.KnownLinkerScript = new VisualGDB.Backend.Subsystems.LinkerScriptInfo(text, null);
		}
	}

	/// <summary>
	/// For a target with h.b entries, stores each entry's g.g_2 value as AllReferencedLibraries,
	/// leaving out nulls. Nothing happens when CMakeInfo.Extension is not an
	/// EmbeddedCMakeExtension.
	/// </summary>
	protected override void PopulateDebugInfo(VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging a, xp c, wl3 b)
	{
		base.PopulateDebugInfo(a, c, b);
		bool flag = b.f1?.h?.b != null;
		if (flag)
		{
			VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo.EmbeddedCMakeExtension embeddedCMakeExtension = a.CMakeInfo?.Extension as VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo.EmbeddedCMakeExtension;
			if (embeddedCMakeExtension != null)
			{
				embeddedCMakeExtension.AllReferencedLibraries = (from z in b.f1.h.b
																 select z.g?.g_2).WhereNotNullArray<string>();
			}
		}
	}

	/// <summary>
	/// Returns true only when the node's statement name is exactly "find_bsp", compared
	/// case-sensitively. A null node or a null p1 gives false.
	/// </summary>
	protected override bool IsFindBspTarget(ProjectNode a)
	{
		string a2;
		if (a == null)
		{
			a2 = null;
		}
		else
		{
			yo2.b p = a.p1;
			string text;
			if (p == null)
			{
				text = null;
			}
			else
			{
				text = p.a.c.StatementName;
			}
			a2 = text;
		}
		return a2 == "find_bsp";
	}

	/// <summary>
	/// Reads the "cc.instrumentation.coverage" property of the BSP target that is linked from
	/// k4(true)'s descriptor. A string property counts as true only when it is "1"; a boolean
	/// property is used as is; any other type throws. If the property was off, it is switched on
	/// afterwards, so a reports the state before the call. For example, "0" yields a = false and
	/// leaves the property at "1".
	/// </summary>
	public void GetCoverageInstrumentation(out bool a)
	{
		rm2.h h = this.k4(true).f1?.g1 as rm2.h;
		ProjectNode bsp = h?.c;
		if (bsp == null)
		{
			throw new Exception("Failed to locate the BSP target for the startup target");
		}
		ProjectNode item = bsp;

		xo2 c = this.ProjectModel.u(item);
		SymbolResult f = c.f("cc.instrumentation.coverage", true);

		yd3.o os = f as yd3.o;
		if (os != null)
		{
			a = (os.c_2 == "1");
		}
		else
		{
			yd3.h oi = f as yd3.h;
			if (oi == null)
			{
				throw new Exception("Unexpected property type: " + ((f != null) ? f.GetType().ToString() : null));
			}
			a = oi.h;
		}
		if (!a)
		{
			yd3.o os2 = f as yd3.o;
			if (os2 != null)
			{
				os2.c_2 = "1";
			}
			else
			{
				yd3.h oi2 = f as yd3.h;
				if (oi2 != null)
				{
					oi2.h = true;
				}
			}
		}
	}

	/// <summary>
	/// For a node whose rm2.j descriptor has e set, a file under j.i is rewritten relative to
	/// ${BSP_ROOT}, with the prefix compared case-insensitively. For example, j.i = C:\BSP and file
	/// C:\BSP\src\main.c give "${BSP_ROOT}/src/main.c". Otherwise the result comes from
	/// this.b.d_2.e, or from the base method when that yields null.
	/// </summary>
	public override string MapFilePath(ProjectNode b, b51 c, bool a = false)
	{
		rm2.j j = (b != null ? b.g1 : null) as rm2.j;
		if (j != null && j.e)
		{
			string fullPath = Path.GetFullPath(c.t);
			string fullPath2 = Path.GetFullPath(j.i);
			if (fullPath.StartsWith(fullPath2, StringComparison.InvariantCultureIgnoreCase))
			{
				return "${BSP_ROOT}" + fullPath.Substring(fullPath2.Length).Replace('\\', '/');
			}
		}
		return this.b?.d_2?.e(c.t) ?? base.MapFilePath(b, c, a);
	}

	public ToolchainSubtype BspToolchainSubtype
	{
		get
		{
			// Returns the enum's default value when any link in the chain is null.
			ToolchainSubtype? subtype = this.cdl?.l2?.BSPToolchain?.Toolchain?.Subtype;
			return subtype.GetValueOrDefault();
		}
	}

	public string BspGnuTargetId
	{
		get
		{
			return this.cdl?.l2?.BSPToolchain?.Toolchain?.GNUTargetID;
		}
	}

	/// <summary>
	/// True when any configuration overrides project settings with WindowsProjectSubsystemSettings,
	/// such as the configuration AddSimulationPlatform appends.
	/// </summary>
	public bool HasWindowsConfiguration
	{
		get
		{
			List<VisualGDB.VisualGDBConfiguration> configurations = this.b1.Configurations;
			VisualGDB.VisualGDBConfiguration visualGDBConfiguration;
			if (configurations == null)
			{
				visualGDBConfiguration = null;
			}
			else
			{
				visualGDBConfiguration = configurations.FirstOrDefault(p => p.ProjectSettingsOverride is VisualGDB.Backend.Subsystems.Project.WindowsProjectSubsystemSettings);
			}
			return visualGDBConfiguration != null;
		}
	}

	/// <summary>
	/// The first pass indexes every node by name, so a later duplicate name replaces the earlier
	/// one. It also assigns a g1 descriptor based on the kind string in the node's p1.d. An
	/// unrecognised or null kind leaves g1 as it was. Any exception is logged and the base model is
	/// returned instead.
	/// </summary>
	protected override wl3 BuildTargetModel(k12 d, bool a, uq1 c, js b)
	{
		wl3 result;
		try
		{
			ProjectNode[] array = d.f.ToArray<ProjectNode>();
			Dictionary<string, ProjectNode> dictionary = new Dictionary<string, ProjectNode>();

			foreach (var target in array)
			{
				dictionary[target.b.name] = target;
				string name = target.b.name;
				switch (target.p1.d?.i.k)
				{
					case "bsp":
					case "standalone_bsp":
						{
							string text2 = vq3.d(this.b, name, "CONFIGURABLE_PROJECT");
							rm2.j value;
							// A non-empty CONFIGURABLE_PROJECT produces an rm2.a; otherwise a
							// plain rm2.j is built from SOURCE and EXPLICIT_LOCATION. rm2.a is
							// assignable to rm2.j, so the fields below are set on either kind.
							if (text2 != null && text2 != "")
							{
								value = new rm2.a
								{
									b = text2,
									dve = vq3.d(this.b, name, "CONFIGURATOR_ID"),
									c = vq3.d(this.b, name, "GENERATED_PROJECT_PROFILE")
								};
							}
							else
							{
								value = new rm2.j
								{
									i = vq3.d(this.b, name, "SOURCE"),
									c = vq3.d(this.b, name, "EXPLICIT_LOCATION")
								};
							}
							value.d = (vq3.d(this.b, name, "COVERAGE_ENABLED") == "1");
							// For example, "a;b" becomes {"a", "b"}, while a missing property
							// leaves f null.
							value.f = vq3.d(this.b, name, "TARGETS_EXCLUDED_FROM_COVERAGE")?.Split(new char[]
							{
								';'
							});
							value.a = vq3.d(this.b, name, "MCU");
							((rm2.h)value).c = target;
							value.k = this.cdl?.l2;
							// The key pairs ID with SOURCE, and a BSP is loaded only when ID is
							// non-empty. MCU is assigned above first because ApplyBsp looks up the
							// MCU through c.a.
							ug bspKey = new ug(vq3.d(this.b, name, "ID"), vq3.d(this.b, name, "SOURCE"));
							if (!string.IsNullOrEmpty(bspKey.a))
							{
								this.bspCache.ApplyBsp(this.cdl?.l2?.BSPToolchain, bspKey, value);
							}
							target.g1 = value;
							break;
						}
					case "testfw":
						{
							rm2.g testFramework = new rm2.g
							{
								d = vq3.c(this.b, name, "FRAMEWORK_ID")
							};
							testFramework.a = df.d2(testFramework.d, out testFramework.b);
							target.g1 = testFramework;
							break;
						}
					case "bsp_exe":
						target.g1 = new rm2.l
						{
							d = vq3.b(this.b, name, "LINKER_SCRIPT").NullIfEmpty(),
							c = vq3.b(this.b, name, "EXPLICIT_LINKER_SCRIPT").NullIfEmpty()
						};
						break;
					case "bsp_lib":
						target.g1 = new rm2.d();
						break;
					case "bsp_framework":
						target.g1 = new rm2.m
						{
							d = vq3.c(this.b, name, "FRAMEWORK_ID"),
							c = vq3.c(this.b, name, "FRAMEWORK_CAPTION"),
							a = li2<VisualGDB.Backend.Embedded.CMake.EmbeddedFrameworkType>.b(vq3.c(this.b, name, "FRAMEWORK_TYPE")).GetValueOrDefault()
						};
						break;
					case "standalone_framework":
						target.g1 = new rm2.b
						{
							d = vq3.c(this.b, name, "FRAMEWORK_ID"),
							c = vq3.c(this.b, name, "FRAMEWORK_CAPTION"),
							a = vq3.c(this.b, name, "FRAMEWORK_LOCATION"),
						};
						break;
					case "auxiliary_exe_output":
						target.g1 = new rm2.c();
						break;
					case "resource_header":
						target.g1 = new rm2.f();
						break;
					case "resource_object":
						target.g1 = new rm2.i();
						break;
					case "embedded_target":
						target.g1 = new rm2.k
						{
							b = vq3.a(this.b, name, "SOURCE_TARGET")
						};
						break;
				}
				// Runs after the switch, so IS_DUMMY is applied to whatever rm2.h-derived
				// descriptor g1 now holds. That includes one left from earlier when the kind was
				// not recognised.
				rm2.h h = target.g1 as rm2.h;
				if (h != null)
				{
					h.a = (vq3.b(this.b, name, "IS_DUMMY") == "1");
				}
			}
			// The second pass starts only after every node has a descriptor, so links to targets
			// that come later in the array still resolve.
			foreach (var ttarget in array)
			{
				rm2.h h2 = ttarget.g1 as rm2.h;
				if (h2 != null)
				{
					if (ttarget?.h?.b != null)
					{
						// Each linked entry is sorted by its descriptor. An rm2.j target becomes
						// h2.c, and the last one wins. When h2 is an rm2.m, it is also added to
						// that descriptor's g list. An rm2.g target is stored in a for rm2.l
						// descriptors.
						foreach (k12.z lz in ttarget.h.b)
						{
							rm2.j j2 = lz.g?.g1 as rm2.j;
							if (j2 != null)
							{
								h2.c = lz.g;
								if (h2 is rm2.m)
								{
									j2.g.Add(ttarget);
								}
							}
							else if (lz.g?.g1 is rm2.g)
							{
								rm2.l l = h2 as rm2.l;
								if (l != null)
								{
									l.a = lz.g;
								}
							}
						}
					}
					rm2.b b2 = h2 as rm2.b;
					string text;

					// An rm2.b with a location reads EFP.xml through the cache. An rm2.m of BSP
					// type matches its d against the ClassID or ID of the BSP's frameworks, and
					// one of EFP type is looked up through df.i3.e.
					if (b2 != null && !b2.a.IsNullOrEmpty())
					{
						b2.b = this.bspCache.LoadEfpFramework(b2.a);
					}
					else
					{
						rm2.m m2 = h2 as rm2.m;
						if (m2 != null)
						{
							rm2.j j3 = h2.c?.g1 as rm2.j;
							if (j3 != null && m2.d != null)
							{
								if (m2.a == VisualGDB.Backend.Embedded.CMake.EmbeddedFrameworkType.BSP)
								{
									m2.b = j3.m?.BSP?.Frameworks?.FirstOrDefault((EmbeddedFramework f) => f.ClassID == m2.d || f.ID == m2.d);
								}
								else if (m2.a == VisualGDB.Backend.Embedded.CMake.EmbeddedFrameworkType.EFP)
								{
									m2.b = df.i3.e(m2.d);
								}
							}
						}
					}
					// The property is a semicolon list. For example, "logo;font" creates a qs1 for
					// each name that has a non-empty SOURCE_FILE. Each qs1's b is set to the node
					// of the same name, or null if there is none. Names without a SOURCE_FILE are
					// dropped, and h2.b is left unchanged when no resource remains.
					text = vq3.b(this.b, ttarget.b.name, "REFERENCED_RESOURCES");
					string text2;
					if (text == null)
					{
						text2 = null;
					}
					else
					{
						string text3 = text.Trim();
						text2 = (text3).NullIfEmpty();
					}
					string text4 = text2;
					if (text4 != null)
					{
						if1 uif = new if1(ttarget.b1, zi3.b);
						List<qs1> list = new List<qs1>();
						foreach (string text5 in text4.Split(new char[]
						{
							';'
						}))
						{
							qs1 resource = null;
							string path2 = vq3.a(this.b, text5, "SOURCE_FILE");
							if (!string.IsNullOrEmpty(path2))
							{
								b51 file = u62.h(path2);
								resource = new qs1
								{
									f = text5,
									e = uif.b(file),
									d = ttarget,
									b = dictionary.GetOrDefault(text5),
									c = vq3.a(this.b, text5, "RESOURCE_HEADER"),
									a = vq3.a(this.b, text5, "SECTION")
								};
							}
							if (resource?.d != null)
							{
								list.Add(resource);
							}
						}
						if (list.Count > 0)
						{
							h2.b = list.ToArray();
						}
					}
				}

				// Resolves SOURCE_TARGET to a node by name; an unknown name gives null.
				rm2.k h3 = ttarget.g1 as rm2.k;
				if (h3 != null && !string.IsNullOrEmpty(h3.b))
				{
					h3.a = dictionary.GetOrDefault(h3.b);
				}
			}
			// The existing x2 is kept when its c_4 accepts d and is replaced otherwise. Its e flag
			// is then synced to a before base.m produces the result.
			if ((this.b_10 as x2)?.c_4(d) != true)
			{
				this.b_10 = new x2(this, d);
			}
			x2 model = this.b_10 as x2;
			if (model.e != a)
			{
				model.e = a;
			}
			result = base.m();
		}
		catch (Exception ex)
		{
			ra2.d.p(ex, "Failed to build Embedded CMake target model");
			result = base.BuildTargetModel(d, a, c, b);
		}
		return result;
	}

	/// <summary>
	/// With no node given, uses the first node in q4 whose descriptor is an rm2.a. The configurator
	/// is looked up by the descriptor's dve and run on the descriptor with flag a, and r2(false) is
	/// called afterwards.
	/// </summary>
	public void ConfigureExternalProject(bool a, ProjectNode b = null)
	{
		if (b == null)
			b = this.q4.FirstOrDefault(p => p.g1 is rm2.a);
		rm2.a element = b.g1 as rm2.a;
		if (element == null)
			throw new Exception("Failed to load the externally configurable project information");
		ij2 configurator = df.k1.h_2.d(element.dve);
		if (configurator == null)
			throw new Exception("Failed to locate the external configurator");
		configurator.c(element, a);
		this.r2(false);
		rq3.k("The project structure has been updated successfully.");
	}

	/// <summary>
	/// A node with an rm2.j descriptor is visible only when e is set, and rm2.m nodes are hidden.
	/// The rm2.j check runs first, and all other nodes follow the base result.
	/// </summary>
	public override bool IsNodeVisible(kd<ProjectBase, ProjectHost.ImageIndex, ProjectNode>.g2 a)
	{
		if (!base.IsNodeVisible(a))
		{
			return false;
		}
		ProjectNode i = a.f as ProjectNode;
		if (i != null)
		{
			rm2.j j = i.g1 as rm2.j;
			if (j != null)
			{
				return j.e;
			}
			if (i.g1 is rm2.m)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// An rm2.m node that is not an rm2.b can be removed only when it is also an rm2.j with e set.
	/// All other items defer to the base.
	/// </summary>
	public override bool CanRemoveItem(ju2 a)
	{
		ProjectNode i = a as ProjectNode;
		if (i != null)
		{
			rm2.m m = i.g1 as rm2.m;
			if (m != null && !(m is rm2.b))
			{
				rm2.j j = m as rm2.j;
				if (j == null || !j.e)
				{
					return false;
				}
			}
		}
		return base.CanRemoveItem(a);
	}

	/// <summary>
	/// The two fixed templates carry CMake statements and source text containing $$TARGETNAME$$ and
	/// $$TARGETSOURCES$$ markers. The items from z4 follow them. The unit-test item is added only
	/// when wj1.a(wj1.b.l, false) returns true, and it calls AddUnitTestExecutable.
	/// </summary>
	public override VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item[] GetNewItemTemplates()
	{
		List<VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item> list = new List<VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item>
		{
			new VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item
			{
				Name = "Embedded Executable",
				FileNameBase = "Executable",
				Type = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.ItemType.Executable,
				Tag = new k83
				{
					b = "add_bsp_based_executable(NAME $$TARGETNAME$$\r\n\tSOURCES $$TARGETSOURCES$$\r\n\tGENERATE_BIN\r\n\tGENERATE_MAP)",
					c = "int main()\n{\n\tasm(\"nop\");\n\t//TODO: add your logic here\n\treturn 0;\n}\n"
				}
			},
			new VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item
			{
				Name = "Embedded Static Library",
				FileNameBase = "StaticLibrary",
				Type = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.ItemType.StaticLibrary,
				Tag = new k83
				{
					b = "add_bsp_based_library(NAME $$TARGETNAME$$\r\n\tSOURCES $$TARGETSOURCES$$)",
					c = "int $$TARGETNAME$$Function()\n{\n\treturn 123;\n}\n",
					a = "#pragma once\r\n\r\n#ifdef __cplusplus\r\nextern \"C\"\r\n{\r\n#endif\r\n\r\nint $$TARGETNAME$$Function();\r\n\r\n#ifdef __cplusplus\r\n}\r\n#endif\r\n\r\n"
				}
			}

		};
		list.AddRange(this.z4());
		if (wj1.a(wj1.b.l, false))
		{
			list.Add(new VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item
			{
				Name = "Unit Test Executable",
				FileNameBase = "TestExecutable",
				Type = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.ItemType.UnitTest,
				Tag = new hw(new Action<VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.RunResult>(this.AddUnitTestExecutable))
			});
		}
		return list.ToArray();
	}

	/// <summary>
	/// Cases are checked in this order: an rm2.j with e set uses j.i. An rm2.b uses its a, or
	/// throws when that is null. An rm2.l or rm2.d uses the directory of c.p1.c.a. Everything else
	/// defers to the base.
	/// </summary>
	public override string GetItemDirectory(ProjectNode c, string a, bool b)
	{
		rm2.j j = c.g1 as rm2.j;
		string result;
		if (j != null && j.e)
		{
			result = j.i;
		}
		else
		{
			rm2.b b2 = c.g1 as rm2.b;
			if (b2 != null)
			{
				result = (b2.a ?? throw new Exception("Could not locate the directory for " + c.b.name));
			}
			else if ((c.g1 is rm2.l || c.g1 is rm2.d) && c.p1?.c.a != null)
			{
				result = Path.GetDirectoryName(c.p1.c.a);
			}
			else
			{
				result = base.GetItemDirectory(c, a, b);
			}
		}
		return result;
	}

	public override bool CanContainFiles(kd<ProjectBase, ProjectHost.ImageIndex, ProjectNode>.g2 a)
	{
		ProjectNode i = a.f as ProjectNode;
		return i != null && (i.g1 as rm2.j != null || i.g1 as rm2.m != null);
	}

	/// <summary>
	/// Finds the first rm2.l executable that links to the same BSP node as the selected item. After
	/// the user confirms, the file is copied into the executable's b1 directory, replacing any
	/// existing file, added to that executable through ProjectModel.b_4 and opened. Declining
	/// throws OperationCanceledException.
	/// </summary>
	public override void AddFileToExecutable(kd<ProjectBase, ProjectHost.ImageIndex, ProjectNode>.g2 a)
	{
		ProjectNode bsp = ((a.f as ProjectNode)?.g1 as rm2.h)?.c;
		if (bsp == null)
			throw new Exception("Failed to locate the BSP corresponding to " + a.a);
		ProjectNode exe = this.q4.FirstOrDefault(p =>
		{
			rm2.l l = p.g1 as rm2.l;
			return l != null && ((rm2.h)l).c == bsp;
		});
		if (exe == null)
			throw new Exception("No executables reference " + bsp.b.name);
		string path = Path.GetFullPath(exe.b1);
		string text = Path.Combine(path, a.b_2.q);
		string text2 = null;
		if (File.Exists(text))
		{
			text2 = "\r\nTHE ORIGINAL CONTENTS OF " + text + " WILL BE OVERWRITTEN.";
		}
		if (!rq3.h(string.Concat(new string[]
		{
			a.b_2.q,
			" will be copied to ",
			path,
			" and added directly to ",
			exe.b.name,
			" so that you can edit it.",
			text2,
			"\r\nThe original file will be excluded from building. Proceed?"
		})))
		{
			throw new OperationCanceledException();
		}
		File.Copy(a.a, text, true);
		using (qg1 qg = new qg1())
		{
			this.ProjectModel.b_4(exe, new b51[]
			{
				new if1(exe.b1, zi3.a).b(a.b_2.q)
			}, qg, null, s61.c);
		}
		df.k1.j_2.v1(text, -1, -1, a12.c);
	}

	private void AddUnitTestExecutable(VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.RunResult a)
	{
		this.ProjectModel.d(a.FinalName, a.Location);
	}

	private class BspCache
	{
		private readonly Dictionary<ug, LoadedBSP> loadedBsps;

		private readonly Dictionary<string, CachedFramework> frameworks;

		/// <summary>
		/// Does nothing without a toolchain or when loading yields null. The load runs only when
		/// GetOrInsert has no entry for the key. c.b is matched against c.a, so MCU must be set
		/// before this call.
		/// </summary>
		public void ApplyBsp(LoadedToolchain toolchain, ug a, rm2.j c)
		{
			if (toolchain == null)
				return;
			BspLoadRequest request = new BspLoadRequest
			{
				Toolchain = toolchain,
				Key = a
			};
			LoadedBSP bsp = this.loadedBsps.GetOrInsert(request.Key, new Func<ug, LoadedBSP>(request.LoadBspForToolchain));
			if (bsp == null)
				return;
			c.m = bsp;
			c.b = bsp.FindMCUByID(c.a);
		}

		/// <summary>
		/// Returns null when the directory has no EFP.xml. A cached entry is reused only if the
		/// file's write time is unchanged. A load failure is logged and cached as null with the
		/// current write time, so the file is not parsed again until it changes. Only the first
		/// framework in the package is returned.
		/// </summary>
		public EmbeddedFramework LoadEfpFramework(string a)
		{
			string text = Path.Combine(a, "EFP.xml");
			if (!File.Exists(text))
			{
				return null;
			}
			CachedFramework d;
			if (this.frameworks.TryGetValue(text, out d) && File.GetLastWriteTime(text) == d.LastWriteTime)
			{
				return d.Framework;
			}
			EmbeddedFramework embeddedFramework = null;
			try
			{
				embeddedFramework = XmlTools.LoadObject<EmbeddedFrameworkPackage>(text, new Type[0]).Frameworks.FirstOrDefault<EmbeddedFramework>();
			}
			catch (Exception ex)
			{
				ra2.d.p(ex, "failed to load " + text);
			}
			this.frameworks[text] = new CachedFramework
			{
				Framework = embeddedFramework,
				LastWriteTime = File.GetLastWriteTime(text)
			};
			return embeddedFramework;
		}

		public BspCache()
		{
			this.loadedBsps = new Dictionary<ug, LoadedBSP>();
			this.frameworks = new Dictionary<string, CachedFramework>();
		}

		private class CachedFramework
		{
			public EmbeddedFramework Framework;

			public DateTime LastWriteTime;
		}

		/// <summary>
		/// Carries the toolchain into the GetOrInsert factory. LoadBspForToolchain ignores its
		/// argument and uses the stored Key, which ApplyBsp sets to the same key it passes.
		/// </summary>
		private sealed class BspLoadRequest
		{
			public LoadedToolchain Toolchain;

			public ug Key;

			internal LoadedBSP LoadBspForToolchain(ug a)
			{
				return df.i3.d2(this.Toolchain, this.Key.a, this.Key.b);
			}
		}
	}
}
