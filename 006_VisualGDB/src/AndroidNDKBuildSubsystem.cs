/*
 * Hosts the ndk-build step for an Android project. The constructor takes the project directory
 * from the Android project subsystem and resolves the settings' referenced frameworks.
 * GetEnvironment then hands the settings and this host to an AndroidBuildSubsystem runner, and
 * CreateStep does the same for an AndroidBuildTool. Static helpers build the jni Android.mk and
 * Application.mk paths and probe GCC specs for a toolchain. FindExecutableModule reads its value
 * from Android.mk, and NdkModulePathArgument builds its value from the frameworks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;

using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend;
using ZalmeZa.Commands;
using GalleRio;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualGDBProjectHelpers;
using VisualGDBExtensibility;
using BSPEngine;
using VisualGDB.Android.Frameworks;
using VisualGDB.Backend.Subsystems.Build;

class AndroidNDKBuildSubsystem : IBuildStepHost, IResourceHolder, IDisposable, AndroidExtension
{
	string m_ProjectDir;
	AndroidBuildSubsystemSettings m_Settings;

	public readonly List<AndroidFramework> referencedFrameworks;

	/// <summary>
	/// Throws unless the toolchain is an AndroidProjectSubsystem, whose ProjectName becomes the
	/// project directory used by the path helpers below.
	/// </summary>
	public AndroidNDKBuildSubsystem (ProjectInfo2 backend, AndroidBuildSubsystemSettings settings, IRemoteSession toolchain)
	{
		this.m_Settings = settings;
		if (toolchain is AndroidProjectSubsystem)
			m_ProjectDir = (toolchain as AndroidProjectSubsystem).ProjectName;
		else
			throw new Exception("Android builder can only be used with Android projects!");

		if (settings.ReferencedFrameworks != null)
		{
			// Frameworks whose lookup returns null or throws are skipped silently. The list is
			// only created on the first hit, so Frameworks stays null when nothing resolves or no
			// references are set.
			FrameworkRepository det = new FrameworkRepository(null);
			foreach (var r in settings.ReferencedFrameworks)
			{
				try
				{
					AndroidFramework framework = det.TryGetFramework(r.FrameworkID);
					if (framework == null)
						continue;
					if(referencedFrameworks == null)
						referencedFrameworks = new List<AndroidFramework>();
					referencedFrameworks.Add(framework);
				}
				catch
				{
				}
			}
		}
	}

	public IEnumerable<AndroidFramework> Frameworks
	{
		get { return referencedFrameworks; }
	}

	public bool IsEnabled
	{
		// JNI-only builds disable this extension.
		get { return !m_Settings.JNIOnlyBuild; }
	}

	public TriState DebugMode
	{
		get
		{
			// Only two states are produced; TriState.Unknown is never returned here.
			if (m_Settings.IsDebugConfiguration)
				return TriState.True;
			return TriState.False;
		}
	}

	#region IBuildStepHost implementation
	public string OutputDirectory {
		get {
			return m_ProjectDir;
		}
	}

	public string[] ExtraDirectories {
		get { return null;}
	}

	public string[] GetDependencies(ProjectContext4 backend)
	{
		return null;
	}

	public static string GetAndroidMkPath(string projectDir)
	{
		return Path.Combine(projectDir, @"jni\Android.mk");
	}

	public static string GetApplicationMkPath(string projectDir)
	{
		return Path.Combine(projectDir, @"jni\Application.mk");
	}

	public string FindExecutableModule(ProjectContext4 backend)
	{
		try
		{
			// The directory is mapped to a local path first because Android.mk is read straight
			// from the local file system.
			string mkFile = GetAndroidMkPath(backend.CommandTransformer.LocalPath(m_ProjectDir));
			var moduleFormat = RegularExpressionCollection.Instance.Android.LocalModuleDefinition;
			var executableMatch = RegularExpressionCollection.Instance.Android.BuildExecutableInclusion;
			string currentModule = null;

			// Tracks the most recent module definition, and the first executable-inclusion line
			// seen after a module name returns that name. For example, a module "foo" followed by
			// an executable include yields "foo", while an executable include before any module
			// line is ignored. Any read or parse exception yields null, as does a file without a
			// match.
			foreach (string line in File.ReadAllLines(mkFile))
			{
				var m1 = moduleFormat.Match(line);
				if (m1.Success)
				{
					currentModule = m1.Groups[2].ToString().Trim();
				}

				if (executableMatch.IsMatch(line) && !string.IsNullOrEmpty(currentModule))
					return currentModule;
			}
			return null;
		}
		catch
		{
			return null;
		}
	}

	public BuildRunner GetEnvironment(ProjectContext4 backend)
	{
		// Without the Debugger feature the user sees an error and the build is cancelled via
		// OperationCanceledException.
		if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Debugger, false))
		{
			MessageDialogs.ShowError("Your edition of VisualGDB does not support Android projects.", new object[0]);
			throw new System.OperationCanceledException();
		}

		return new AndroidBuildSubsystem(backend, m_Settings, this);
	}


	public void Dispose ()
	{
	}

	public string ComputeCommand (IRemoteSession session, VariableManager variables, SourceDirMapping map, IDELevelProjectInfoForBuilding launchConfigForDefaultEntrypoint)
	{
		return null;
	}

	public BSPEngine.ToolchainKey ToolchainKey {
		get {
			return new BSPEngine.ToolchainKey();
		}
	}

	public void Apply (IDataSink pages)
	{
		pages.Add(new ToolchainPropertyPage.Stub());
		pages.Add(new AndroidMakefilePropertyPage.MakefileSettingsPageFactory());
		pages.Add(new TestFrameworkPropertyPage.Stub());
	}

	public void Prepare (VariableManager variables, SourceDirMapping map, IDELevelProjectInfoForBuilding launchConfigForDefaultEntrypoint, ref string defaultBuildDir, out bool skipDefault)
	{
		skipDefault = false;
	}

	public void Register (BuildDirectoryOption configuration)
	{
		// Builds run in the $(BuildDir) directory.
		configuration.SetDirectoryOverride("$(BuildDir)", false);
	}

	public void Finish (IBuildMessageSource messages, ProjectContext4 backend)
	{
	}

	public string NdkModulePathArgument
	{
		get
		{
			// Gathers the NDK module directories of every resolved framework. For two frameworks
			// with C:\a and C:\b this yields "NDK_MODULE_PATH=C:/a;C:/b". Returns null when there
			// are no frameworks or none supplies directories.
			if (Frameworks != null)
			{
				List<string> ndkDirs = new List<string>();
				foreach (AndroidFramework f in Frameworks)
				{
					string[] dirs = f.AbsoluteNDKModuleDirectories;
					if (dirs != null)
						ndkDirs.AddRange(dirs);
				}

				if (ndkDirs.Count > 0)
				{
					string ret = "NDK_MODULE_PATH=" + string.Join(";", ndkDirs.ToArray()).Replace('\\', '/');
					return ret;
				}
			}
			return null;
		}
	}

	public static RawGCCSpecs GetNdkSpecs(string toolchainDir, bool isRelease, string eabi, string teamSysLocation)
	{
		// The NDK_DEBUG value and the optional EABI are appended to the command-line tail passed
		// to GCCSpecsGetter.
		if(isRelease)
			teamSysLocation += " NDK_DEBUG=1";
		else
			teamSysLocation += " NDK_DEBUG=0";
		
		if (!string.IsNullOrEmpty(eabi))
			teamSysLocation = teamSysLocation + " " + eabi;		

		RawGCCSpecs res;
		using (GCCSpecsGetter d = new GCCSpecsGetter(toolchainDir, teamSysLocation))
		{
			// Repeats until specs are obtained, the user cancels, or the user chooses Ignore. A
			// null result is turned into an exception so the error dialog handles it like any
			// other failure.
			while (true)
			{
				try
				{
					res = HostHelpers.AppServices.Execute<RawGCCSpecs>(d.Do, "VisualGDB is testing the selected toolchain", DetailedErrorDialog.HandleToolchainException, GCCSpecsGetter.Title);
					if (res == null)
						throw new Exception("No additional information available. Please contact support@vendor.example");

					if (res.PreprocessorMacros == null)
						res.PreprocessorMacros = new List<PreprocessorMacro>();

					// Always adds an empty ANDROID macro to the specs, creating the macro list
					// first when the getter returned none.
					res.PreprocessorMacros.Add(new PreprocessorMacro() { Key = "ANDROID", Value = "" });
					break;
				}
				catch (DialogException ex)
				{
					// OK and Abort cancel the operation, and Ignore returns empty specs. Retry or
					// any other result loops to probe again.
					switch (ex.Result)
					{
						case DialogResult.OK:
						case DialogResult.Abort:
							throw new System.OperationCanceledException();
						case DialogResult.Retry:
							break;
						case DialogResult.Ignore:
							return new RawGCCSpecs();
						default:
							break;
					}
				}
			}
		}

		return res;
	}

	public string GetManifestPath(VariableManager variables)
	{
		// The manifest is expected at the project root and is resolved through the variable
		// manager's local-file lookup.
		return variables.FindLocalFile(Path.Combine(m_ProjectDir, "AndroidManifest.xml"));
	}

	public string GetAndroidPlatform(ProjectContext4 backend)
	{
		return backend.CommandTransformer.LocalPath(m_Settings.AndroidPlatform);
	}

	public IToolchainConfigurator CreateStep(ProjectContext4 backend, IBuildContext2 context, object tag)
	{
		// The tag becomes null here when it is not an AndroidBuildContext.
		return new AndroidBuildTool(backend, m_Settings, this, tag as AndroidBuildContext);
	}

	public string OutputDirectory3
	{
		get { return Path.Combine(m_ProjectDir, "bin"); }
	}

	public bool SupportsDebugSymbols
	{
		get { return false; }
	}
	#endregion
}
