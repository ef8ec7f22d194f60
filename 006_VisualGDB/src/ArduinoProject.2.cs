/*
 * Implements an Arduino project on top of ProjectBase: the constructor fixes up the saved
 * settings, and ArduinoCodeModelLoader reads the CodeModel.json whose path it passes to the action
 * built in CreateRunner. From that file the loader builds a BuildGraph with sketch, core and
 * library nodes inside a SourcesInfo group, and many members here read the first such group.
 * Programming checks freshness with ArduinoUpToDateCheck, which compares a saved dependency
 * database against file timestamps, then uploads using the build property dictionary from the code
 * model. ArduinoConfigurationSet shows each board as a Debug and a Release
 * ArduinoConfigurationEntry that share one stored configuration. Build output lines in a '==='
 * message format are rewritten before the base parser handles them.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using VisualGDB;
using static VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow;
using VisualGDB.Builder;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualTTY.DeviceTerminal;
using GalleRio.CppEngine;
using FenteRel;
using MeldeTia.Tools;
using VisualGDB.Common_GUI.WPF;

internal partial class ArduinoProject : ProjectBase,
	IHighLevelHeaderDiscoveryTipProvider,
	IBuildSettingsAccesor,
	IProjectWithHeaderDiscovery,
	IProjectWithNoHeaderDiscovery
{
	protected override string QueryingMessage => "Querying Arduino code model...";

	public ArduinoProject(Images host, VisualGDBProjectSettings2 settings)
		: base(host, settings)
	{
		// The one capture group takes the digits and dots inside the trailing brackets, so a line
		// such as "===info ||| Progress {0} ||| [42.5]" yields "42.5"; ParseBuildMessage turns
		// that into a fraction.
		f = new Regex(@"===info \|\|\| Progress \{0\} \|\|\| \[([0-9\.]+)\]");

		// Only Arduino project settings are accepted; every later member relies on q being
		// non-null, so any other project type fails here.
		q = (bms.Project as ArduinoProjectSubsystemSettings);
		if (q == null)
			throw new Exception(bms.SavedFileName + " is not an Arduino-based project");

		((BuildMessageParserBase)this).b1_2 = new lh1(this);

		// A missing ModeSettings object and an all-zero GUID are treated alike: both get a fresh
		// GUID, and the settings are saved at once so the value stays the same across reloads.
		if ((q.ProjectModeSettings?.ProjectGUID ?? new Guid()) == new Guid())
		{
			if (q.ProjectModeSettings == null)
				q.ProjectModeSettings = new ArduinoProjectModeSettings();

			q.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
			bms.SaveOrThrow();
		}

		// A project with no configurations is given the single default board and saved;
		// ArduinoConfigurationSet below builds its entries from this list, so it must not be empty
		// when that happens.
		if ((settings.Configurations?.Count ?? 0) == 0)
		{
			settings.Configurations = ArduinoConfigurationSet.CreateDefaultConfigurations();
			bms.SaveOrThrow();
		}

		// The configuration set is built only after the defaults above are in place, because its
		// constructor enumerates bms.Configurations.
		k = new ArduinoConfigurationSet(this);

		c1_4 = k;

		h1 = new ArduinoProjectOperations(this);

		// Setting the LoadArduinoPackageLists flag is best effort: it is written only when absent,
		// so an existing value is kept, and any failure is ignored so the project still loads.
		try
		{
			var key = qx1.x2(true);

			if (key.GetValue("LoadArduinoPackageLists") == null)
				key.SetValue("LoadArduinoPackageLists", 1);
		}
		catch
		{
		}
	}

	public static bool IsSketchNode(SourceNodeBase<ProjectBase, Images.ImageIndex, ProjectItem>.VirtualNode node)
	{
		return node != null && node.b.Contains(g1);
	}

	/// <summary>
	/// Shows the device terminal using the stored terminal settings, or a new set when none are
	/// stored, with the COM port filled in (auto-detected if empty). FillIdeInfo is called with no
	/// configuration only to obtain the raw terminal reset sequence. Any failure is reported
	/// through sp1.d and is not thrown.
	/// </summary>
	public override void ShowDeviceTerminal()
	{
		try
		{
			DeviceTerminalSettings s = bms.DeviceTerminalSettings ?? new VisualGDB.DeviceTerminalSettingsEx();
			ApplyComPortSettings(ref s, bms, true);
			var info = new IDELevelProjectInfoForDebugging();
			FillIdeInfo(null, info);
			qx1.t1.v.s2(s, bms, info?.RawTerminalResetSequence);
		}
		catch (Exception ex)
		{
			sp1.d(ex, true);
		}
	}

	/// <summary>
	/// The result of fd1.d has every dot turned into a space, so a name part like "Uno.R3" is
	/// displayed as "Uno R3".
	/// </summary>
	public static string ToDisplayName(string name)
	{
		return fd1.d(name, fd1.e.e).Replace(".", " ");
	}

	/// <summary>
	/// Uploads the sketch, first dealing with a stale build. A non-null buildFirst answers the
	/// question without a prompt: true behaves like Yes and false like No. If the build is up to
	/// date, no prompt appears and the upload starts at once.
	/// </summary>
	public void Program(bool? buildFirst = null)
	{
		if (!IsUpToDate(false, null))
		{
			System.Windows.Forms.DialogResult r;

			if (buildFirst.HasValue)
				r = buildFirst.Value ? System.Windows.Forms.DialogResult.Yes : System.Windows.Forms.DialogResult.No;
			else
				r = sp1.i(Path.GetFileNameWithoutExtension(n_4) + " has changed since last build. Do you want to build it before programming?");

			switch (r)
			{
				// No means upload the existing binary, so control falls through to UploadSketch
				// below.
				case System.Windows.Forms.DialogResult.No:
					break;
				// Yes does not upload directly: UploadSketch is passed as a callback to
				// qx1.t1.v.i1, and this method returns.
				case System.Windows.Forms.DialogResult.Yes:
					qx1.t1.v.i1(UploadSketch);
					return;
				case System.Windows.Forms.DialogResult.Cancel:
					return;
			}
		}

		UploadSketch();
	}

	/// <summary>
	/// Needs a loaded code model, because the property dictionary comes from its first group;
	/// without one it throws, and the error is reported through sp1.d. After a successful upload it
	/// shows a confirmation and opens the device terminal if the settings ask for that.
	/// </summary>
	void UploadSketch()
	{
		try
		{
			var props = ((s1 ?? new TargetGroup[0]).FirstOrDefault() as SourcesInfo)?.d;
			if (props == null)
				throw new Exception("Failed to obtain Arduino build property dictionary for this project");

			r61.b p = r61.f(bmu, props);
			p.i();

			// The upload action is created and run inside this using block, so whatever qx1.t1.v.f
			// returns for p.r is disposed after the upload ends or fails.
			using (qx1.t1.v?.f(p.r))
			{
				var action = p.j();
				ProjectHost.b1(action, "Uploading sketch", "Uploading sketch file...", "Failed to upload the compiled sketch", true);
			}

			sp1.v("Arduino sketch has been successfully uploaded.", ref qx1.t1.w.Embedded.Other.ConfirmMemoryProgramming);

			if (bms.DeviceTerminalSettings?.ShowAfterProgramming ?? false)
				ShowDeviceTerminal();
		}
		catch (Exception ex)
		{
			sp1.d(ex, true);
		}
	}

	/// <summary>
	/// Removes every double quote anywhere in the text, not only the ones at each end.
	/// </summary>
	static string StripQuotes(string text)
	{
		return text.Replace("\"", "");
	}

	/// <summary>
	/// The new directory is appended to any existing list; a null list is treated as empty. z1 is
	/// then called after the settings change.
	/// </summary>
	public void AddLibraryDirectory(string directory)
	{
		string libPath = fd1.h(fd1.b(n_4), directory, false);

		var b = (ArduinoBuildSubsystemSettings)b1.Build;
		b.AdditionalLibraryDirectories = b.AdditionalLibraryDirectories.EnsureNotNull().AppendSlow(libPath).ToArray();
		z1();
	}

	/// <summary>
	/// Uses the configured main sketch and falls back to the first sketch file; it throws when the
	/// project has no sketch files at all.
	/// </summary>
	public string MainSketchPath => Path.Combine(y1.g, (SketchSettings.MainSketchFile ?? SketchSettings.GetAllSketchFiles().FirstOrDefault() ?? throw new Exception("The Arduino project contains no sketch files")));

	public ArduinoCodeModel CodeModel
	{
		get
		{
			// Throws instead of returning null when the code model has not been loaded or has no
			// SourcesInfo group.
			return (s1 ?? new TargetGroup[0])?.OfType<SourcesInfo>()?.FirstOrDefault()?.a ?? throw new Exception("Arduino code model not defined");
		}
	}

	public ArduinoProjectOperations HeaderDiscoverer
	{
		get
		{
			return (ArduinoProjectOperations)h1;
		}
	}

	/// <summary>
	/// d_8 is set even when no sketch file matches, in which case the main sketch stays unchanged.
	/// Matching is done by full path, so relative and absolute forms of the same file match.
	/// </summary>
	public void SetMainSketch(string path)
	{
		d_8 = true;

		string sketchFile = SketchSettings.GetAllSketchFiles().FirstOrDefault(file => IsSameSketchPath(file, path));
		if (sketchFile == null)
			return;

		SketchSettings.MainSketchFile = sketchFile;
		d1(false);
	}

	public override DomainSpecificLanguageExtension LanguageExtension
	{
		get
		{
			try
			{
				// MainSketchPath is null when no main sketch is set. Any exception while building
				// the extension, for example from an invalid path, makes the property return null.
				return new DomainSpecificLanguageExtension.Arduino()
				{
					MainSketchPath = SketchSettings.MainSketchFile == null ? null : Path.Combine(Path.Combine(Path.GetDirectoryName(n_4), SketchSettings.SketchSubdirectory), SketchSettings.MainSketchFile),
					PrototypeMacroName = i,
					HeaderProvider = new ArduinoHeaderSuggestions(this),
				};
			}
			catch
			{
				return null;
			}
		}
	}

	public override ChildItemNode ProjectDirectories
	{
		get
		{
			return new ChildItemNode(Path.Combine(Path.GetDirectoryName(n_4), SketchSettings.SketchSubdirectory), Path.Combine(Path.GetDirectoryName(n_4), SketchSettings.SketchSubdirectory), false);
		}
	}

	public override AdvancedProjectModeSettingsBase ModeSettings => this.q.ProjectModeSettings;
	public ArduinoProjectModeSettings SketchSettings => this.q.ProjectModeSettings;

	/// <summary>
	/// The primary project item resolves against y1.m. A library resolves against its source
	/// directory, or y1.m when that is unknown. Any other target type throws. An empty relativePath
	/// returns the base directory itself.
	/// </summary>
	public override string GetTargetDirectory(ProjectItem target, string relativePath, bool flag)
	{
		string baseDir;
		if (target is ProjectItemInfo)
			baseDir = y1.m;
		else if (target is LibraryItem)
			baseDir = (target as LibraryItem).a?.d?.SourceDirectory ?? y1.m;
		else
			throw new NotSupportedException("Unexpected Arduino target type: " + target?.GetType()?.FullName);

		if (string.IsNullOrEmpty(relativePath))
			return baseDir;

		return Path.Combine(baseDir, relativePath);
	}

	public override void AddNewItemTemplates(object target, List<Item> items)
	{
		// Inserted at index 0 so that the sketch template appears before the templates added by
		// the base class.
		if (target is ProjectItemInfo)
			items.Insert(0, new Item()
			{
				Name = "Arduino Sketch File",
				FileNameBase = "Sketch.ino",
				Type = ItemType.ArduinoFile,
			});

		base.AddNewItemTemplates(target, items);
	}

	/// <summary>
	/// Uses the quick dependency-database check when a build context exists. If that check throws,
	/// the error is logged and the base implementation decides instead.
	/// </summary>
	public override bool IsUpToDate(bool flag, ConfigurationBase configuration)
	{
		try
		{
			if (bmu != null)
				return ArduinoUpToDateCheck.CheckUpToDate(((qf2)bmu).d);
		}
		catch (Exception ex)
		{
			l62.l1.m(ex, "failed to perform a quick up-to-date check");
		}

		return base.IsUpToDate(flag, configuration);
	}

	protected override ConfigurationProcess CreateCodeModelLoader()
	{
		return new ArduinoCodeModelLoader(this);
	}

	/// <summary>
	/// Needs at least one group, the first of which must be a SourcesInfo with a primary build
	/// node; otherwise it throws.
	/// </summary>
	protected override ProjectItem CreateTarget(TargetGroup[] groups)
	{
		SourcesInfo m = (groups?.FirstOrDefault() as SourcesInfo) ?? throw new Exception("Invalid or missing Arduino target group");
		return new ProjectItemInfo(m, ((TargetGroup)m).b ?? throw new Exception("Arduino code model is missing the primary target"), bms.SavedFileName);
	}

	protected override bool IsSketchItem(SourceNodeBase<ProjectBase, Images.ImageIndex, ProjectItem>.FileNode item)
	{
		return item?.b?.EndsWith(g1, StringComparison.InvariantCultureIgnoreCase) == true;
	}

	protected override ProjectNodeBase CreateFileNode(ProjectItem item)
	{
		if (item is ProjectItemInfo)
			return new SourcesFolderNode(this, (ProjectItemInfo)item);

		return base.CreateFileNode(item);
	}

	public override string FileFilter => "Source/Sketch Files|*.c;*.cpp;*.cc;*.cxx;*.ino|Header Files|*.h;*.hpp";

	/// <summary>
	/// Compares full paths with a case-sensitive invariant-culture comparison, so paths that differ
	/// only in case do not match. Any path that GetFullPath rejects gives false.
	/// </summary>
	public bool IsSameSketchPath(string sketchFile, string path)
	{
		try
		{
			string realSketchFile = Path.Combine(y1.g, sketchFile);
			return StringComparer.InvariantCulture.Compare(Path.GetFullPath(path), Path.GetFullPath(realSketchFile)) == 0;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Case order matters: a file node gets MainSketchFileNode only when no earlier pattern
	/// matched. Everything else falls back to the base implementation.
	/// </summary>
	public override qx CreateNode(BuildTarget obj, NodeServices context)
	{
		switch (obj)
		{
			case SourceNodeBase<ProjectBase, Images.ImageIndex, ProjectItem>.VirtualNode node: return new ln2(this, node, context);
			case LibraryItem library: return new IncludeStripperNode(this, library);
			case vu2 entry: return new u41(this, entry);
			case c81 element: return new cw(this, element);
			case SourceNodeBase<ProjectBase, Images.ImageIndex, ProjectItem>.FileNode item when item.b.EndsWith(g1, StringComparison.InvariantCultureIgnoreCase):
				return new MainSketchFileNode(this, item, context);
		}
		return base.CreateNode(obj, context);
	}

	/// <summary>
	/// Only files belonging to the primary project item get a name resolved through PathResolver
	/// against y1.g. Every other object uses the base display name.
	/// </summary>
	public override string GetDisplayName(object obj)
	{
		if (obj is SourceNodeBase<ProjectBase, Images.ImageIndex, ProjectItem>.FileNode p)
			if ((p.e as ProjectNodeBase)?.a is ProjectItemInfo)
			{
				var h = new PathResolver(y1.g, v52.b).b(p.b);
				return h.s;
			}

		return base.GetDisplayName(obj);
	}

	/// <summary>
	/// Replaces %XX escapes (two uppercase hex digits) and "%%" with the character they encode.
	/// Matches are applied from the last index to the first, so each replacement leaves the indices
	/// of earlier matches unchanged. For example, "50%25 done" becomes "50% done". Lowercase hex
	/// such as "%2f" does not match and is left as it is.
	/// </summary>
	static string DecodePercentEscapes(string text)
	{
		Regex p = new Regex(@"%([0-9A-F]{2}|%)");

		foreach (Match m in p.Matches(text).OfType<Match>().OrderBy(b => -b.Index))
		{
			string s;
			if (m.Groups[1].Value == "%")
				s = "%";
			else
			{
				try
				{
					s = new string(new[] { (char)int.Parse(m.Groups[1].Value, System.Globalization.NumberStyles.HexNumber) });
				}
				catch
				{
					continue;
				}
			}

			text = text.Substring(0, m.Index) + s + text.Substring(m.Index + m.Length);
		}

		return text;
	}

	/// <summary>
	/// Handles Info lines in two ways before the base parser sees them. A progress line sets a
	/// fraction: "[42.5]" gives 0.425. Otherwise a line split by "|||" into exactly three parts,
	/// "===prefix", a format string and a bracketed argument list, is rewritten into readable text.
	/// </summary>
	public override BuildMessageParserBase.e1 ParseBuildMessage(ref ParsedBuildMessage msg)
	{
		if ((msg.Type == BuildMessageType.Info) && (msg.OriginalLine != null))
		{
			var m = f.Match(msg.OriginalLine);
			double d;
			if (m.Success && double.TryParse(m.Groups[1].Value, out d))
				return new BuildMessageParserBase.e1()
				{
					a = true,
					d = d / 100,
					c = true,
				};

			var p = msg.OriginalLine.Split(new[] { "|||" }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
			if (p.Length == 3 && p[0].StartsWith("===") && p[2].StartsWith("[") && p[2].EndsWith("]"))
			{
				// Arguments are split on spaces, percent-decoded, and padded with five empty
				// strings, so a format string that refers to up to five more placeholders than
				// were supplied still formats.
				var args = p[2].Trim('[', ']').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(DecodePercentEscapes).Concat(new string[] { "", "", "", "", "" }).Cast<object>().ToArray();

				try
				{
					// Substring(3) drops the leading "===". For example, "===info ||| Using {0}
					// ||| [a%20b]" becomes "info: Using a b". If formatting throws, the line is
					// left unchanged.
					msg.OriginalLine = p[0].Substring(3).Trim() + string.Format(": " + DecodePercentEscapes(p[1]), args);
				}
				catch
				{
				}
			}
		}

		return base.ParseBuildMessage(ref msg);
	}

	/// <summary>
	/// Include directories cannot be added to this project type, so both of these members always
	/// throw.
	/// </summary>
	public DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string filter)
	{
		throw new NotSupportedException("Cannot add include directories to Arduino projects");
	}

	public void AddIncludeDirectories(IEnumerable<GalleRio.CppEngine.AutoDiscoveredDirectory> directories, GalleRio.CppEngine.DiscoveredHeaderDirectoryAddContext ctx)
	{
		throw new NotSupportedException("Cannot add include directories to Arduino projects");
	}

	/// <summary>
	/// Only the primary project item has a sketch folder, the root folder from the sketch settings;
	/// every other target reports false with a null folder.
	/// </summary>
	public override bool TryGetSketchFolder(jn1 target, out VirtualSourceFolder folder, bool flag = false)
	{
		if (target is ProjectItemInfo)
		{
			folder = SketchSettings.RootSketchFolder;
			return true;
		}

		folder = null;
		return false;
	}

	/// <summary>
	/// Builds the IDE-level description from Arduino build variables. Missing or non-numeric size
	/// values leave FLASHSize or RAMSize at 0. The toolchain comes from compiler.path and
	/// compiler.c.elf.cmd when both exist, and otherwise from the computed GCC path of the given
	/// group.
	/// </summary>
	public static VisualGDB.Backend.Subsystems.ArduinoProjectIDEInfo CreateIdeInfo(Dictionary<string, string> variables, SourcesInfo group = null)
	{
		var result = new VisualGDB.Backend.Subsystems.ArduinoProjectIDEInfo
		{
			ArduinoVariables = VisualGDBProjectHelpers.PropertyDictionary.MakePropertyDictionary(variables),
		};

		int.TryParse(variables.GetOrDefault("upload.maximum_size"), out result.FLASHSize);
		int.TryParse(variables.GetOrDefault("upload.maximum_data_size"), out result.RAMSize);

		string gccPath;
		if (variables.TryGetValue("compiler.c.elf.cmd", out gccPath) && variables.TryGetValue("compiler.path", out var binDir))
		{
			// Each pass expands variable references through ty2.a until no "{" is left. The loop
			// stops after 100 passes so that references which never resolve cannot loop forever.
			for (int i = 0; binDir.Contains("{"); i++)
			{
				if (i >= 100)
					break;
				binDir = ty2.a(binDir, ty2.c, variables, null, null);
			}

			result.ToolchainBinaryDir = binDir;
			gccPath = ov.h(gccPath, "");
			// Removing the last three characters keeps the trailing dash, so "arm-none-eabi-gcc"
			// gives the prefix "arm-none-eabi-".
			if (gccPath.EndsWith("-gcc") || gccPath.EndsWith("-g++"))
				result.ToolchainPrefix = gccPath.Substring(0, gccPath.Length - 3);
		}
		else if (group != null)
		{
			var gccSettings = group.g;
			if (gccSettings?.ComputedToolchain?.GCC != null)
				try
				{
					string fullPath = Path.GetFullPath(gccSettings.ComputedToolchain.GCC);
					binDir = Path.GetDirectoryName(fullPath);
					gccPath = ov.h(Path.GetFileName(fullPath), "");
					result.ToolchainBinaryDir = binDir;
					if (gccPath.EndsWith("-gcc") || gccPath.EndsWith("-g++"))
						result.ToolchainPrefix = gccPath.Substring(0, gccPath.Length - 3);
				}
				catch (Exception ex)
				{
					l62.p1.m(ex, "failed to analyze gcc path");
				}
		}

		return result;
	}

	/// <summary>
	/// The Arduino information is added only when a SourcesInfo group with a property dictionary
	/// has been loaded. When debugging information is requested, the terminal reset sequence is
	/// also derived from it.
	/// </summary>
	protected override void FillIdeInfo(ConfigurationBase configuration, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding info)
	{
		base.FillIdeInfo(configuration, info);

		if ((s1?.FirstOrDefault() as SourcesInfo) is SourcesInfo d && d.d != null)
		{
			var ideInfo = ArduinoProject.CreateIdeInfo(d.d, d);
			info.ProjectSpecificInfo = ideInfo;
			if (info is IDELevelProjectInfoForDebugging debugInfo)
				debugInfo.RawTerminalResetSequence = xo2.f(ideInfo);
		}
	}

	/// <summary>
	/// Always returns true, even when the user cancels or the upload fails, because Program reports
	/// its errors itself.
	/// </summary>
	public bool TryProgram()
	{
		Program();
		return true;
	}

	/// <summary>
	/// While i1 is set, this reports one waiting message and then polls every 100 ms. If output.a_2
	/// is signalled during a wait, it throws OperationCanceledException instead of continuing.
	/// </summary>
	public override void WaitForCodeModel(VisualGDB.ProjectEngine.VirtualProjectBuildType context, ConfigurationBase configuration, p72 output, BuildEventArgs extra)
	{
		if (i1)
		{
			output.b_2(new ParsedBuildMessage
			{
				Type = BuildMessageType.Invalid,
				OriginalLine = "Waiting for code model update to complete...",
			});

			while (i1)
			{
				if (output.a_2.WaitOne(100))
					throw new OperationCanceledException();
			}
		}

		base.WaitForCodeModel(context, configuration, output, extra);
	}

	/// <summary>
	/// Does nothing unless the build settings are Arduino settings with an Arduino extension. A
	/// missing connection becomes serial; a non-serial connection is left unchanged.
	/// </summary>
	public static void ApplyComPortSettings(ref DeviceTerminalSettings settings, VisualGDBProjectSettings2 project, bool autoDetect = false)
	{
		if (project.Build is ArduinoBuildSubsystemSettings buildSettings)
			if (buildSettings.Extension is ArduinoBuildSubsystemSettingsExtension extension)
			{
				if (settings.Connection == null)
					settings.Connection = new DeviceTerminalSettings.ConnectionSettings.Serial();

				if (settings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial serial)
				{
					// With autoDetect, the detected port is written back into the project's build
					// extension, so later calls reuse it; without autoDetect, an empty port is an
					// error.
					if (string.IsNullOrEmpty(extension.COMPort))
					{
						if (autoDetect)
							extension.COMPort = r61.a();
						else
							throw new Exception("Please specify the Arduino COM port on the Arduino Project settings page of VisualKernel Project Properties.");
					}

					serial.ComPortName = extension.COMPort;
				}
			}
	}

	public partial class ArduinoConfigurationSet : ConfigurationSetBase, IConfigurationSource
	{
		/// <summary>
		/// Each distinct non-null platform name gives two entries, Debug then Release, that share
		/// one stored configuration. Later configurations with the same platform name are skipped,
		/// so stored "Uno", "Uno", "Mega" give four entries.
		/// </summary>
		public ArduinoConfigurationSet(ArduinoProject project)
		{
			this.a = new List<ArduinoConfigurationEntry>();
			this.e = project;
			HashSet<string> platforms = new HashSet<string>();

			foreach (var cfg in this.e.bms.Configurations)
			{
				if ((cfg.PlatformName != null) && !platforms.Contains(cfg.PlatformName))
				{
					platforms.Add(cfg.PlatformName);
					this.a.Add(new ArduinoConfigurationEntry(cfg, true));
					this.a.Add(new ArduinoConfigurationEntry(cfg, false));
				}
			}
		}

		public ConfigurationBase[] Configurations
		{
			get
			{
				ConfigurationBase[] result = this.a.ToArray();
				return result;
			}
		}

		public event EventHandler<ItemEventArgs> Changed;

		/// <summary>
		/// Stores a new board configuration, adds its Debug and Release entries in that order,
		/// raising Changed and recording each key in added, and then calls z1 on the project.
		/// </summary>
		public void AddBoard(string boardId, string boardName, VisualGDBProjectHelpers.PropertyDictionary properties, List<ConfigurationId> added)
		{
			var s = new VisualGDBConfiguration
			{
				PlatformName = ToDisplayName(boardName),
				BuildSettingsExtension = new ArduinoBuildSubsystemSettingsExtension
				{
					BoardID = boardId,
					Properties = properties,
				},
				DebugSettingsOverride = new EmbeddedDebugSubsystemSettings(),
			};

			this.e.bms.Configurations.Add(s);
			AddConfiguration(new ArduinoConfigurationEntry(s, true), added);
			AddConfiguration(new ArduinoConfigurationEntry(s, false), added);
			this.e.z1();
		}

		/// <summary>
		/// Iterates over a snapshot so entries can be removed during the loop. Every entry whose
		/// board ID matches is removed, which normally means both build modes, and each removal
		/// raises Changed and records its key.
		/// </summary>
		public void RemoveBoard(string boardId, List<ConfigurationId> removed)
		{
			foreach (var oc in this.a.ToArray())
			{
				if ((oc.BuildExtension?.BoardID == boardId))
				{
					this.a.Remove(oc);
					this.e.bms.Configurations.Remove(oc.f);
					this.e.z1();
					this.Changed?.Invoke(this, new ItemEventArgs
					{
						Message = oc.DisplayName,
						Item = ItemEventArgs.Change.Removed,
					});
					removed.Add(oc.ConfigKey);
				}
			}
		}

		void AddConfiguration(ArduinoConfigurationEntry entry, List<ConfigurationId> added)
		{
			this.a.Add(entry);
			this.Changed?.Invoke(this, new ItemEventArgs
			{
				Message = entry.DisplayName,
				Item = ItemEventArgs.Change.Added,
			});
			added.Add(entry.ConfigKey);
		}

		/// <summary>
		/// The default is a single Uno configuration with no properties and no debug override.
		/// </summary>
		public static List<VisualGDBConfiguration> CreateDefaultConfigurations()
		{
			return new List<VisualGDBConfiguration>()
			{
				new VisualGDBConfiguration()
				{
					PlatformName = "Arduino Uno",
					BuildSettingsExtension = new ArduinoBuildSubsystemSettingsExtension()
					{
						BoardID = "arduino:avr:uno"
					},
				},
			};
		}
	}

	public partial class ArduinoConfigurationEntry : ConfigurationBase
	{
		/// <summary>
		/// Debug and Release entries for one board hold the same VisualGDBConfiguration object, so
		/// a change made through either entry is seen by both.
		/// </summary>
		public ArduinoConfigurationEntry(VisualGDBConfiguration configuration, bool isDebug)
		{
			this.g = isDebug;
			this.f = configuration;
		}

		public string BuildMode
		{
			get
			{
				if (!g)
					return "Release";
				return "Debug";
			}
		}

		public string PlatformName
		{
			get
			{
				return this.f.PlatformName;
			}
		}

		public bool? IsDebug
		{
			get
			{
				return this.g;
			}
		}

		/// <summary>
		/// Combines mode and platform, for example "Debug|Arduino Uno"; ConfigKey uses the same two
		/// values.
		/// </summary>
		public string DisplayName
		{
			get
			{
				return this.BuildMode + "|" + this.PlatformName;
			}
		}

		public ConfigurationId ConfigKey
		{
			get
			{
				return new ConfigurationId(this.BuildMode, this.PlatformName);
			}
		}

		public ArduinoBuildSubsystemSettingsExtension BuildExtension
		{
			get
			{
				// This is a direct cast, so an extension of another type throws
				// InvalidCastException, while a null extension returns null.
				return (ArduinoBuildSubsystemSettingsExtension)this.f.BuildSettingsExtension;
			}
		}
	}

	public static partial class ArduinoUpToDateCheck
	{
		/// <summary>
		/// Records every input that should trigger a rebuild: the project file, the linker-sourced
		/// dependencies found by gt1.a, every file in the directories it returns, all sketch files
		/// and the other files. Any failure deletes the database, so the next check reports the
		/// project as outdated instead of reading partial records.
		/// </summary>
		public static void SaveDependencyRecords(string target, ProjectContext4 context)
		{
			try
			{
				var db = new x41(FastDependencyDatabase.DependencyRecordSource.Linker);

				db.a(((qf2)context).a.SavedFileName);
				gt1.a(db, target, context, out var dirs, out _, true);

				foreach (var d in dirs)
					foreach (var f in Directory.GetFiles(d))
						db.a(f);

				//Track changes to the sketch folder:
				if (((qf2)context).a.Project is ArduinoProjectSubsystemSettings aq)
					if (aq.ProjectModeSettings is ArduinoProjectModeSettings apm)
					{
						foreach (var f in apm.GetAllSketchFiles())
							db.a(Path.Combine(((qf2)context).s, apm.SketchSubdirectory + "\\" + f));
						foreach (var f in apm.OtherFiles)
							db.a(Path.Combine(((qf2)context).s, f));
					}

				db.Save(Path.Combine(((qf2)context).d, ArduinoUpToDateCheck.a), false, true);
			}
			catch
			{
				DeleteDependencyRecords(((qf2)context).d);
			}
		}

		/// <summary>
		/// Reports up to date only if the database exists and is valid, every recorded file has its
		/// recorded write time, no unrecorded file has appeared in a source directory, and at least
		/// 16 records were checked. A deleted file also fails the timestamp test, because
		/// File.GetLastWriteTime returns a fixed 1601 date for missing files.
		/// </summary>
		public static bool CheckUpToDate(string directory)
		{
			string databaseFile = Path.Combine(directory, ArduinoUpToDateCheck.a);
			if (!File.Exists(databaseFile))
				return false;

			var db = new FastDependencyDatabase(databaseFile);
			if (!db.IsValid)
				return false;

			// File names are compared case-insensitively, so a directory listing that differs from
			// a record only in case does not count as a new file.
			HashSet<string> files = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

			int numChecked = 0;

			foreach (var f in db.AllData)
				if (File.GetLastWriteTime(f.Key) != f.Value)
				{
					l62.l1.c("Arduino project is outdated due to " + f.Key);
					return false;
				}
				else
				{
					files.Add(f.Key);
					numChecked++;
				}

			try
			{
				foreach (var dir in db.SourceDirectories)
					foreach (var file in Directory.GetFiles(dir))
						if (!files.Contains(file))
						{
							l62.l1.c("Arduino project is outdated due to new file: " + file);
							return false;
						}
			}
			catch (Exception ex)
			{
				l62.l1.m(ex, "Failed to check for new sources in source directories");
				return false;
			}

			// A database with fewer than 16 records is treated as incomplete and the project
			// counts as outdated.
			if (numChecked < 16)
			{
				l62.l1.c("Arduino project has too little dependency records: " + numChecked);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Errors while deleting are ignored; a database that remains is still checked on its own
		/// merits.
		/// </summary>
		internal static void DeleteDependencyRecords(string directory)
		{
			try
			{
				string databaseFile = Path.Combine(directory, ArduinoUpToDateCheck.a);
				if (File.Exists(databaseFile))
					File.Delete(databaseFile);
			}
			catch
			{
			}
		}
	}

	private partial class ArduinoCodeModelLoader : ConfigurationProcess
	{
		/// <summary>
		/// The code model is read from CodeModel.json in the directory given by ((qf2)bkc).d. The
		/// build subsystem must provide k31, otherwise the constructor throws.
		/// </summary>
		public ArduinoCodeModelLoader(ArduinoProject project)
			: base(project.bmu, project.bmt, project.k2, ((ProjectBase)project).g1.a)
		{
			h = project;
			i = project.bmu.t2<k31>(false) ?? throw new Exception("Unexpected build subsystem for the advanced Arduino project");
			g = ((qf2)bkc).d + "\\CodeModel.json";
		}

		/// <summary>
		/// Turns the JSON code model into one SourcesInfo group whose BuildGraph holds a sketch
		/// node (also the primary node), a core node and one node per library, and records a
		/// detected GCC toolchain. Any failure produces a fallback group with no arguments and the
		/// exception attached, so callers always get one group.
		/// </summary>
		protected override TargetGroup[] ParseCodeModel(IEnumerable<string> compilerOutput)
		{
			try
			{
				if (!File.Exists(g))
					throw new Exception("Missing " + g);

				var cml = (ArduinoCodeModel)r41.b(typeof(ArduinoCodeModel), g33.c(File.ReadAllText(g)));
				var m = new SourcesInfo(cml)
				{
					f = new PathResolver(((qf2)bkc).s, v52.b)
				};

				string output = null;

				// The output file is the argument after the first "-o" in the linker command line;
				// the loop stops one before the end so that i + 1 is always a valid index.
				var args = so2.g(cml.LinkerCommandLine);
				for (int i = 0; i < args.Count - 1; i++)
					if (args[i] == "-o")
					{
						output = args[i + 1];
						break;
					}

				if (output == null)
					output = GetDefaultOutputPath();

				if ((cml.Sketch?.Invocations?.Length ?? 0) == 0)
					throw new Exception("Arduino code model did not report any sketch sources");

				// When the first sketch invocation is not the .ino.cpp one, the matching
				// invocation, or failing that one whose name contains ".ino.", is moved to the
				// front, because only the first invocation's arguments are used for the sketch
				// rules.
				if (cml.Sketch.Invocations.Length > 1 && !cml.Sketch.Invocations[0].InputFile.EndsWith(".ino.cpp", StringComparison.InvariantCultureIgnoreCase))
				{
					var found = cml.Sketch.Invocations.FirstOrDefault(inv => inv.InputFile.EndsWith(".ino.cpp", StringComparison.InvariantCultureIgnoreCase)) ??
						cml.Sketch.Invocations.FirstOrDefault(inv => ov.d(inv.InputFile).ContainsInsensitive(".ino."));
					if (found != null)
						cml.Sketch.Invocations = cml.Sketch.Invocations.Except(new[] { found }).PrependSlow(found).ToArray();
				}

				BuildGraph.BuildNode src = new BuildGraph.BuildNode
				{
					b = args.ToArray(),
					g = false,
					e = m.f.b(ArduinoProject.StripQuotes(output)),
					d = CreateSketchRules(m.f, cml.Sketch.Invocations.First(), cml) ?? new List<BuildGraph.BuildCommand>(),
					i = new w52
					{
						c_2 = h.SketchSettings.OtherFiles.Select(s => m.f.b(s)).ToArray(),
					},
				};

				// The remaining invocations are looked up under the sketch subdirectory. Those
				// whose file does not exist there are skipped, and a failure on one input is
				// logged without stopping the others.
				foreach (var inv in cml.Sketch.Invocations.Skip(1))
					try
					{
						var ii = m.f.b(h.SketchSettings.SketchSubdirectory + "/" + ov.d(inv.InputFile));
						if (!File.Exists(ii.q))
							continue;

						src.d.Add(new BuildGraph.BuildCommand(new BuildGraph.CommandArgumentSet
						{
							d = ii,
							b = m.f.b(inv.InputFile + ".o"),
							a = inv.Arguments.ToList(),
						}));
					}
					catch (Exception ex)
					{
						l62.p1.m(ex, "failed to parse additional Arduino inputs");
					}

				((TargetGroup)m).c = new BuildGraph();
				((TargetGroup)m).c.f[src.e] = src;
				((TargetGroup)m).b = src;

				if (cml.Core != null)
				{
					var core = CreateLibraryGroup(cml.Core, true);
					((TargetGroup)m).c.f[core.e] = core;
					m.b = core;
				}

				foreach (var l in cml.Libraries.EnsureNotNull())
				{
					var lib = CreateLibraryGroup(l, false);
					((TargetGroup)m).c.f[lib.e] = lib;
				}

				var toolchain = new CustomToolchain
				{
					Toolchain = new VisualGDB.Wizard.Toolchains.ToolchainDefinition(false),
				};

				// Scans invocations of the sketch, core and libraries for compiler names:
				// "avr-gcc.exe" becomes "avr-gcc." after ChangeExtension and "avr-gcc" after
				// TrimEnd. The break only leaves the inner loop, so the scan continues with the
				// next group until both are known there.
				foreach (var lib in new[] { cml.Sketch, cml.Core }.Concat(cml.Libraries.EnsureNotNull()).WhereNotNull())
				{
					foreach (var l in lib.Invocations.EnsureNotNull())
					{
						try
						{
							var gcc = Path.ChangeExtension(l.GCC, "").TrimEnd('.');
							if (gcc.EndsWith("-gcc"))
								toolchain.Toolchain.GCC = gcc;
							else if (gcc.EndsWith("-g++") || gcc.EndsWith("-gxx"))
								toolchain.Toolchain.GXX = gcc;

							if (toolchain.Toolchain.GCC != null && toolchain.Toolchain.GXX != null)
								break;
						}
						catch (Exception ex)
						{
							l62.l1.m(ex, "failed to detect GCC");
						}
					}
				}

				// If only one compiler was found, it is used for both C and C++. The location is
				// two directories above the compiler, so ".../avr/bin/avr-gcc" gives ".../avr".
				if (toolchain.Toolchain.GCC != null || toolchain.Toolchain.GXX != null)
				{
					if (toolchain.Toolchain.GCC == null)
						toolchain.Toolchain.GCC = toolchain.Toolchain.GXX;
					if (toolchain.Toolchain.GXX == null)
						toolchain.Toolchain.GXX = toolchain.Toolchain.GCC;

					toolchain.Toolchain.Location = Path.GetDirectoryName(Path.GetDirectoryName(toolchain.Toolchain.GCC));
					m.g = new ManagedToolchain(toolchain, new BSPEngine.ToolchainSource.Other(((qf2)bkc).s), a13.z());
				}

				return new[] { m };
			}
			catch (Exception ex)
			{
				var ms = new SourcesInfo(null)
				{
					f = new PathResolver(((qf2)bkc).s, v52.b),
					c = ex,
				};

				bkb?.a("Failed to parse code model from " + g + ":" + ex.ToString());

				// Compiler output lines are logged except those starting with "===", which are the
				// structured messages handled by ParseBuildMessage.
				if (bkb != null)
				{
					bkb.a("Compiler output:");
					foreach (var s in compilerOutput)
						if (!s.StartsWith("==="))
							bkb.a(s);
				}

				BuildGraph.BuildNode src = new BuildGraph.BuildNode
				{
					b = new string[0],
					g = false,
					e = ms.f.b(this.GetDefaultOutputPath()),
					d = CreateSketchRules(ms.f, null, null) ?? new List<BuildGraph.BuildCommand>(),
					i = new w52()
					{
						c_2 = h.SketchSettings.OtherFiles.Select(file => ms.f.b(file)).ToArray(),
					},
				};

				((TargetGroup)ms).c = new BuildGraph();
				((TargetGroup)ms).c.f[src.e] = src;
				((TargetGroup)ms).b = src;

				return new[] { ms };
			}
		}

		/// <summary>
		/// The file name comes from ov.d of the main sketch file, or "output" when that gives null,
		/// with ".elf" added, inside the configured output subdirectory.
		/// </summary>
		string GetDefaultOutputPath()
		{
			ArduinoBuildSubsystemSettings abs = (((qf2)bkc).a.Build as ArduinoBuildSubsystemSettings) ?? throw new Exception("The project configuration is missing the Arduino build settings");
			var buildDir = Path.Combine(((qf2)bkc).s, bkc.r1.b_2(abs.OutputSubdirectory));
			var f = h.SketchSettings.MainSketchFile;
			var output = Path.Combine(buildDir, (ov.d(f) ?? "output") + ".elf");
			return output;
		}

		/// <summary>
		/// Rewrites the file only when its content differs, so an unchanged header keeps its
		/// timestamp and does not look newer than it is.
		/// </summary>
		static void WriteIfChanged(StringWriter writer, string path)
		{
			var text = writer.ToString();
			if (!File.Exists(path) || File.ReadAllText(path) != text)
				File.WriteAllText(path, text);
		}

		/// <summary>
		/// Writes a prototype header whose macro lists every prototype from the model, and for each
		/// sketch file a context header that is force-included with "-include" when that file is
		/// compiled. A null invocation or model gives rules with no extra arguments and an empty
		/// macro.
		/// </summary>
		List<BuildGraph.BuildCommand> CreateSketchRules(PathResolver resolver, ArduinoCodeModel.GCCInvocation invocation, ArduinoCodeModel model)
		{
			var result = new List<BuildGraph.BuildCommand>();
			var dir = ((qf2)bkc).d;
			var protoPath = Path.Combine(dir, "GeneratedPrototypes.h");

			using (StringWriter w = new StringWriter())
			{
				w.WriteLine("//This file is generated by VisualKernel and is used to get accurate IntelliSense");
				w.WriteLine("#pragma once");
				w.WriteLine("#include <Arduino.h>");
				w.WriteLine();
				// Every prototype line ends with a backslash continuation, and the blank line
				// after the loop ends the macro.
				w.WriteLine("#define DRAVIDOR_ARDUINO_EXPAND_GENERATED_PROTOTYPES \\");
				foreach (var p in (model?.Prototypes).EnsureNotNull())
					w.WriteLine("\t" + p.Prototype + " \\");
				w.WriteLine();
				WriteIfChanged(w, protoPath);
			}

			using (StringWriter w = new StringWriter())
			{
				w.WriteLine("#pragma once");
				w.WriteLine("#include \"" + protoPath.Replace('\\', '/') + "\"");
				w.WriteLine();

				int index = 0;
				foreach (var s in h.SketchSettings.GetAllSketchFiles())
				{
					SourceFile sketchFile = resolver.b(h.SketchSettings.SketchSubdirectory + "/" + s);
					var outputHeader = Path.Combine(dir, $"context_{index:d2}_{ov.c(s)}.h");
					result.Add(new BuildGraph.BuildCommand
					{
						bvr = sketchFile,
						c = new BuildGraph.CommandArgumentSet()
						{
							a = new[] { "-include", outputHeader }.Concat((invocation?.Arguments).EnsureNotNull()).ToList(),
							d = sketchFile,
							b = sketchFile.g(sketchFile.j + ".o"),
						},
					});
					// Each context header is written before the current sketch's own include is
					// appended, so with sketches a, b, c, context_00 includes only the prototypes,
					// context_01 adds a, and context_02 adds a and b.
					WriteIfChanged(w, outputHeader);
					w.WriteLine("#include \"" + sketchFile.q.Replace('\\', '/') + "\"");
					index++;
				}
			}

			return result;
		}

		/// <summary>
		/// Headers are found by searching the library source directory recursively and keeping the
		/// files that BuildMessageParserBase.x accepts; if the search fails, the error is logged
		/// and the header list is empty. A library without an archive file is keyed as
		/// "__implicit_&lt;name&gt;.a" so that it still gets its own graph key.
		/// </summary>
		BuildGraph.BuildNode CreateLibraryGroup(ArduinoCodeModel.Library library, bool isCore)
		{
			PathResolver dir = new PathResolver(library.SourceDirectory, v52.b);
			var headers = new List<SourceFile>();
			try
			{
				foreach (var f in Directory.GetFiles(ArduinoProject.StripQuotes(library.SourceDirectory), "*.*", SearchOption.AllDirectories))
					if (BuildMessageParserBase.x(f))
						headers.Add(dir.b(f));
			}
			catch (Exception ex)
			{
				l62.l1.m(ex, "Failed to discover headers for " + library.Name);
			}

			return new BuildGraph.BuildNode()
			{
				g = true,
				d = library.Invocations?.Select(inv => new BuildGraph.BuildCommand()
				{
					bvr = dir.b(inv.InputFile),
					c = new BuildGraph.CommandArgumentSet()
					{
						a = inv.Arguments.EnsureNotNull().ToList(),
						d = dir.b(ArduinoProject.StripQuotes(inv.InputFile)),
						b = dir.b(ArduinoProject.StripQuotes(inv.ObjectFile)),
					},
				}).ToList() ?? new List<BuildGraph.BuildCommand>(),
				i = new rz2()
				{
					a = isCore,
					d = library,
					c_2 = headers.ToArray(),
				},
				e = !string.IsNullOrEmpty(library.ArchiveFile) ? dir.b(ArduinoProject.StripQuotes(library.ArchiveFile)) : dir.b("__implicit_" + library.Name + ".a"),
			};
		}

		/// <summary>
		/// The output directory is created first, because the action writes the code model file, at
		/// the path passed in as g, into that directory.
		/// </summary>
		protected override IManagedCommand CreateRunner(ITextOutput parameters)
		{
			Directory.CreateDirectory(((qf2)bkc).d);

			var action = this.i.h(bkc, this.g, true);
			action = bkc.r1.n(action, true);

			var result = new h31(action, parameters, (string)null, false, false, true);
			result.s();

			return result;
		}
	}

	private partial class ArduinoHeaderSuggestions : IExtraSuggestedHeaderProvider
	{
		public ArduinoHeaderSuggestions(ArduinoProject project)
		{
			this.a = project;
		}

		/// <summary>
		/// Suggestions are given only for files ending with g1 and only when no section is asked
		/// for. Headers with a name and at least one library directory are listed, sorted by
		/// lowercased name, each with a path built from its first library directory.
		/// </summary>
		public SuggestedHeaderFile[] GetSuggestedHeaderFiles(string file, string justSection)
		{
			if (!file.EndsWith(g1, StringComparison.InvariantCultureIgnoreCase))
				return null;

			if (!string.IsNullOrEmpty(justSection))
				return null;

			if (((this.a.s1 ?? new TargetGroup[0]).FirstOrDefault() is SourcesInfo d) && (d.a?.KnownHeaders != null))
				return d.a.KnownHeaders.Where(h => (h.Name != null) && ((h.LibraryDirectories?.Length ?? 0) > 0)).OrderBy(h => h.Name.ToLower()).Select(h => new SuggestedHeaderFile()
				{
					Name = h.Name,
					FullPath = h.LibraryDirectories.First() + "\\" + h.Name
				}).ToArray();

			return null;
		}
	}
}
