/*
 * Resolves and caches the paths a project needs: output directory, intermediate directory, linker
 * script and project name. Each raw value is passed through CommandTransformer before use. Several
 * getters compute their value once and keep it in a cached field. SetOverridePath replaces the
 * path that StackUsageDatabasePath returns. GetIntermediateDirectory and CreateStackUsageDatabase
 * fall back to the folder of that path. The class also loads an optional extension factory from an
 * assembly, and Dispose releases its owned helpers before calling the base.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VisualGDB.Wizard;
using VisualGDB.Wizard.Toolchains;
using VisualGDBExtensibility;
using ZalmeZa.Commands;
using GalleRio;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;

internal partial class ProjectContext4 : ProjectInfo2
	{
	/// <summary>
	/// A leading "-" marks an exclusion (value false), and surrounding quotes are stripped. For
	/// example, -"*.o" becomes glob *.o with include false. Empty, "-" or -"" yield a null regex
	/// with true, so callers must accept a null regex.
	/// </summary>
	public static KeyValuePair<Regex, bool> ParseWildcardFilter(string pattern, bool matchDirs = false)
		{
		if (string.IsNullOrEmpty(pattern) || pattern == "-" || pattern == "-\"\"")
			return new KeyValuePair<Regex, bool>(null, true);
		bool include = true;
		if (pattern.StartsWith("-"))
			{
			include = false;
			pattern = pattern.Substring(1);
			}
		if (pattern.Length >= 2 && pattern.StartsWith("\"") && pattern.EndsWith("\""))
			pattern = pattern.Substring(1, pattern.Length - 2);

		return new KeyValuePair<Regex, bool>(GlobPattern.ToGlobRegex(pattern, matchDirs), include);
		}

	public string StackUsageDatabasePath
		{
		get
			{
			// An override from SetOverridePath wins over the computed path and is returned without
			// being transformed.
			if (cachedName != null)
				return cachedName;
			// Computed on the first read and reused on later reads.
			if (cachedMakePath == null)
				cachedMakePath = CommandTransformer.Transform(PathResolver.ComputeCommand(HostShortcuts, CommandTransformer, DirectoryMapping, base.BuildInfo));
			return cachedMakePath;
			}
		}

	public string[] MapPaths(string[] data)
		{
		if (data == null)
			return null;
		// Null input gives null rather than an empty array; each entry goes through
		// ResolveLocalPath.
		return data.ArraySelect(ResolveLocalPath);
		}

	public LinkerScriptInfo GetLinkerScriptInfo()
		{
		// The build info's known linker script wins and keeps its search path. Otherwise a
		// PathProvider may supply one with no search path. Otherwise the default struct is
		// returned.
		if (base.BuildInfo?.KnownLinkerScript.Path != null)
			return new LinkerScriptInfo(CommandTransformer.Transform(base.BuildInfo.KnownLinkerScript.Path), base.BuildInfo.KnownLinkerScript.SearchPath);
		string custom = (PathResolver as PathProvider)?.GetLinkerScriptPath(this);
		if (custom != null)
			return new LinkerScriptInfo(CommandTransformer.Transform(custom), null);
		return default(LinkerScriptInfo);
		}

	public FunctionLocationTable CreateStackUsageDatabase()
		{
		try
			{
			return new FunctionLocationTable(GetIntermediateDirectory());
			}
		catch (Exception ex)
			{
			// When the intermediate directory lookup or the table construction throws, the table
			// is built from the folder of StackUsageDatabasePath instead.
			Logger.Log3.LogError(ex, "Failed to load stack usage database");
			return new FunctionLocationTable(Path.GetDirectoryName(StackUsageDatabasePath));
			}
		}

	public string GetIntermediateDirectory()
		{
		if (IsEmbeddedTarget)
			{
			var project = HostHelpers.AppServices.ProjectRegistry?.FindProjectBySettingsFile(base.ProjectSettings2.SavedFileName);
			if (project != null)
				{
				var name = project.Kind.NameIncludingPlatform;
				Logger.Log3.LogInfo("Current configuration name: " + name);
				// The configuration is matched by the project kind's name including platform.
				var configuration = project.NativeProject.Configurations.FirstOrDefault(config => config.NameIncludingPlatform == name);
				if (configuration != null)
					{
					var intDir = configuration.ExpandMacros("$(IntDir)");
					// A relative IntDir such as obj\Debug\ is prefixed with ProjectDir, so the
					// returned path is rooted.
					if (!Path.IsPathRooted(intDir))
						intDir = configuration.ExpandMacros("$(ProjectDir)$(IntDir)");
					Logger.Log3.LogInfo("IntDir = " + intDir);
					return intDir;
					}
				}
			}
		// Reached for non-embedded targets, or when no project or matching configuration is found.
		return Path.GetDirectoryName(StackUsageDatabasePath);
		}

	public void SetOverridePath(string intDir)
		{
		// Invalidating the resolver's cached variables makes later transforms reflect the new
		// override.
		cachedName = intDir;
		(CommandTransformer as BuildVariableResolver)?.Invalidate();
		}

	public string ProjectDirectory
		{
		get
			{
			if (cachedLabel == null)
				cachedLabel = CommandTransformer.Transform(HostShortcuts.ProjectName);
			return cachedLabel;
			}
		}

	public override void Dispose()
		{
		if (extras != null)
			extras.Dispose();
		if (PathResolver != null)
			PathResolver.Dispose();
		if (HostShortcuts != null)
			HostShortcuts.Dispose();
		(_SourceHandler as IDisposable)?.Dispose();
		base.Dispose();
		}

	public bool HasValidPrimaryHost => RemoteHostSettings.IsValid(DefaultRemoteHost);
	public bool HasValidSecondaryHost => RemoteHostSettings.IsValid(AlternateRemoteHost);

	/// <summary>
	/// True when the settings file name ends in vgdbproj or vgdbcmake, ignoring case; missing
	/// settings give false.
	/// </summary>
	public bool IsVisualGdbProject => base.ProjectSettings2?.SavedFileName?.EndsWith("vgdbproj", StringComparison.InvariantCultureIgnoreCase) == true || base.ProjectSettings2?.SavedFileName?.EndsWith("vgdbcmake", StringComparison.InvariantCultureIgnoreCase) == true;

	public bool UsesSpecialToolchain => HostShortcuts is ArduinoProjectSubsystem;

	public string TargetOutputPath
		{
		get
			{
			var inj = extras.InfoText;
			// An empty InfoText falls back to DefaultRemoteOutputPath; the result is transformed
			// on every read, not cached.
			if (string.IsNullOrEmpty(inj))
				inj = DefaultRemoteOutputPath;
			return CommandTransformer.Transform(inj);
			}
		}

	public string ExecutablePath
		{
		get
			{
			if (cachedKey == null)
				cachedKey = CommandTransformer.Transform(PathResolver.OutputDirectory);
			return cachedKey;
			}
		}

	public ToolchainDefinition GetToolchainDefinition() => Toolchain2?.ComputedToolchain;

	public static void EnsureAssembliesLoaded()
		{
		// Interlocked.Exchange sets the flag to 1 and returns its old value, so registration runs
		// only for the first caller, even across threads.
		if (Interlocked.Exchange(ref assembliesLoaded, 1) == 0)
			{
			/* Ensure that VisualGDB assemblies are properly loaded */
			AssemblyResolver.RegisterAssembly(typeof(IVisualGDBExtensionFactory).Assembly);
			AssemblyResolver.RegisterAssembly(typeof(RemoteHostSettings).Assembly);
			}
		}

	protected IVisualGDBExtensionFactory LoadExtensionFactory()
		{
		if (string.IsNullOrEmpty(base.ProjectSettings2.ProjectExtension))
			return null;
		try
			{
			EnsureAssembliesLoaded();
			var assembly = ShadowLoader.Load(base.ProjectSettings2.ProjectExtension);
			var types = assembly.GetTypes();
			for (int i = 0; i < types.Length; i++)
				{
				var type = types[i];
				// The first type assignable to the factory interface is created through its
				// parameterless constructor and returned.
				if (typeof(IVisualGDBExtensionFactory).IsAssignableFrom(type))
					{
					var factory = (IVisualGDBExtensionFactory)type.GetConstructor(new Type[0]).Invoke(null);
					return factory;
					}
				}
			throw new Exception("The project extension assembly does not contain an extension factory");
			}
		catch (Exception ex)
			{
			// Any failure, including an assembly without a factory type, is written as error
			// output and yields null.
			base.WriteLine("Failed to load project extension from " + base.ProjectSettings2.ProjectExtension + ": " + ex.Message, OutputLineType.Error);
			return null;
			}
		}
	}
