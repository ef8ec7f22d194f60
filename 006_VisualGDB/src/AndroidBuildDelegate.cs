using System;
using System.IO;
using System.Threading;
using BSPEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

/// <summary>
/// Builds an Android application with Gradle: the Gradle wrapper of the project runs the
/// assemble task of the chosen flavor and build type (the native part is built by Gradle
/// through its own CMake or ndk-build step). It defines the Gradle variables the settings
/// refer to ($(GradleAppSubdirectory), $(GradleFlavor), $(GradleFlavorCapitalized),
/// $(GradleBuildName)) and tells where Gradle puts the merged manifest.
/// </summary>
class AndroidBuildDelegate : IBuildStepHost, IResourceHolder, IDisposable, AndroidExtension
{
	readonly ProjectInfo2 _Project;
	readonly AndroidGradleBuildSubsystemSettings _Settings;
	readonly IRemoteSession _Session;

	public AndroidBuildDelegate(ProjectInfo2 project, AndroidGradleBuildSubsystemSettings settings, IRemoteSession session)
	{
		_Project = project;
		_Settings = settings ?? throw new ArgumentNullException(nameof(settings));
		_Session = session;
	}

	/// <summary>The build type Gradle builds: Debug or Release, after the configuration.</summary>
	public string BuildName => _Settings.IsDebugConfiguration ? "Debug" : "Release";

	/// <summary>The product flavor; empty for a project without flavors.</summary>
	public string Flavor => _Settings.GradleFlavorOverride ?? "";

	/// <summary>
	/// The source manifest of a Gradle module: module/src/main/AndroidManifest.xml in the
	/// standard layout, or module/AndroidManifest.xml in the older flat one; null when the module
	/// has neither.
	/// </summary>
	public static string FindManifest(string projectDirectory, string module)
	{
		string moduleDir = Path.Combine(projectDirectory, module);
		foreach (var candidate in new[] { Path.Combine(moduleDir, "src", "main", "AndroidManifest.xml"), Path.Combine(moduleDir, "AndroidManifest.xml") })
			if (File.Exists(candidate))
				return candidate;
		return null;
	}

	static string Capitalize(string text) => string.IsNullOrEmpty(text) ? "" : char.ToUpperInvariant(text[0]) + text.Substring(1);

	static string Decapitalize(string text) => string.IsNullOrEmpty(text) ? "" : char.ToLowerInvariant(text[0]) + text.Substring(1);

	public bool IsEnabled => true;

	/// <summary>The Gradle module of the application, where its build outputs go.</summary>
	public string OutputDirectory => "$(SourceDir)/" + (_Settings.OutputSubdirectory ?? _Settings.AppSubdirectory ?? "app");

	/// <summary>
	/// The package Gradle assembles: build/outputs/apk/[flavor/]buildtype/app-[flavor-]buildtype.apk
	/// under the application module.
	/// </summary>
	public string ComputeCommand(IRemoteSession session, VariableManager variables, SourceDirMapping mapping, IDELevelProjectInfoForBuilding projectInfo)
	{
		string app = _Settings.AppSubdirectory ?? "app";
		string flavor = Decapitalize(Flavor);
		string buildType = Decapitalize(BuildName);
		string dir = "$(SourceDir)/" + app + "/build/outputs/apk/" + (flavor == "" ? "" : flavor + "/") + buildType;
		string name = Path.GetFileName(app) + "-" + (flavor == "" ? "" : flavor + "-") + buildType + ".apk";
		return dir + "/" + name;
	}

	/// <summary>Gradle picks its tools itself; no toolchain of the project's is used.</summary>
	public ToolchainKey ToolchainKey => new ToolchainKey();

	public BuildRunner GetEnvironment(ProjectContext4 context)
	{
		if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Debugger, false))
		{
			MessageDialogs.ShowError("Your edition of VisualGDB does not support Android projects.", new object[0]);
			throw new OperationCanceledException();
		}
		return new GradleBuildRunner(context, this);
	}

	/// <summary>
	/// Gradle configures the native build itself, so there is no toolchain step to make; the
	/// state is not used.
	/// </summary>
	public IToolchainConfigurator CreateStep(ProjectContext4 context, IBuildContext2 buildContext, object state)
	{
		throw new NotSupportedException("Gradle projects configure their native toolchain through Gradle");
	}

	public void Prepare(VariableManager variables, SourceDirMapping mapping, IDELevelProjectInfoForBuilding projectInfo, ref string command, out bool skipped)
	{
		SetConfigurationDirectory(variables);
		skipped = false;
	}

	public void Register(BuildDirectoryOption option)
	{
		option.SetDirectoryOverride("$(BuildDir)", false);
	}

	public void Finish(IBuildMessageSource messages, ProjectContext4 context)
	{
	}

	public void Apply(IDataSink sink)
	{
		sink.Add(new AndroidGradleBuildPropertyPage.AndroidGradleBuildPageProvider());
	}

	/// <summary>Defines the Gradle variables that the settings' paths and task name use.</summary>
	public void SetConfigurationDirectory(VariableManager variables)
	{
		variables.SetVariable("GradleAppSubdirectory", _Settings.AppSubdirectory ?? "app");
		variables.SetVariable("GradleFlavor", Decapitalize(Flavor));
		variables.SetVariable("GradleFlavorCapitalized", Capitalize(Flavor));
		variables.SetVariable("GradleBuildName", BuildName);
	}

	/// <summary>The manifest Gradle merged for this flavor and build type.</summary>
	public string GetManifestPath(VariableManager variables)
	{
		SetConfigurationDirectory(variables);
		return variables.ExpandVariables(_Settings.IntermediateManifestFile);
	}

	public void Dispose()
	{
	}

	/// <summary>Runs the Gradle wrapper of the project for one build or clean.</summary>
	class GradleBuildRunner : BuildInstanceBase, BuildRunner
	{
		readonly AndroidBuildDelegate _Owner;

		public GradleBuildRunner(ProjectContext4 context, AndroidBuildDelegate owner) : base(context)
		{
			_Owner = owner;
		}

		CommandLineAction CreateGradleCommand(string task)
		{
			var cmd = new CommandLineAction
			{
				// The wrapper script is part of the project; on Windows it is the batch file.
				Command = "$(SourceDir)/gradlew.bat",
				Arguments = task,
				WorkingDirectory = "$(SourceDir)",
			};
			if (!string.IsNullOrEmpty(_Owner._Settings.AdditionalGradleArguments))
				cmd.AppendArguments(_Owner._Settings.AdditionalGradleArguments);
			return cmd;
		}

		/// <summary>Runs the assemble task (BuildTaskName); a rebuild cleans first.</summary>
		public bool Build(bool rebuildAll, EventWaitHandle cancelRequested)
		{
			if (rebuildAll && !Clean(cancelRequested))
				return false;
			if (cancelRequested?.WaitOne(0) == true)
				return false;
			string task = _Owner._Settings.BuildTaskName ?? "assemble$(GradleFlavorCapitalized)$(GradleBuildName)";
			return Services.ExecuteCommand(CreateGradleCommand(task), BuildCommandKind.Build, VisualGDBExtensibility.CommandFlags.None, true);
		}

		public bool Clean(EventWaitHandle cancelRequested)
		{
			if (cancelRequested?.WaitOne(0) == true)
				return false;
			return Services.ExecuteCommand(CreateGradleCommand("clean"), BuildCommandKind.Clean, VisualGDBExtensibility.CommandFlags.None, true);
		}

		public void Dispose()
		{
		}
	}
}
