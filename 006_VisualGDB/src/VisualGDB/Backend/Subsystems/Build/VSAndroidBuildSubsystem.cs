/*
 * Defines the settings, build host and build runner for vs-android projects. The host accepts only
 * Android project subsystems, offers no build command, property pages, build step or compiler
 * specs, and reports debug mode as unknown. GetEnvironment checks the Debugger feature and returns
 * a VSAndroidJalsaVioProvider whose Build and Clean succeed without doing anything. The provider's
 * static BuildJalsaVioProfile reads include directories and defines from the Visual C++
 * configuration and from each C or C++ source file, keeping per-file overrides only where they
 * differ. Unlike MSAndroidJalsaVioProvider, it adds no precompiled-header, architecture or
 * __ANDROID__ flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using System.Xml.Serialization;

using GalleRio;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using MeldeTia.Tools;

namespace VisualGDB.Backend.Subsystems.Build
{
	
	/// <summary>
	/// The XmlType name is what XmlSerializer uses as this class's type name, so stored settings
	/// are matched to the class by it.
	/// </summary>
	[XmlType("com.visualgdb.build.vsandroid")]
	public class VSAndroidBuildSubsystemSettings : BuildSubsystemSettingsBase
	{
		/// <summary>
		/// The only setting specific to this builder.
		/// </summary>
		public bool IsDebugConfiguration;
	}
}

class VSAndroidBuildSubsystem : IBuildStepHost, IResourceHolder, IDisposable, AndroidExtension
{
	string m_ProjectDir;
	VSAndroidBuildSubsystemSettings m_Settings;

	/// <summary>
	/// Throws for any toolchain that is not an AndroidProjectSubsystem; its ProjectName is the
	/// directory all paths below are built from.
	/// </summary>
	public VSAndroidBuildSubsystem(ProjectInfo2 backend, VSAndroidBuildSubsystemSettings settings, IRemoteSession toolchain)
	{
		m_Settings = settings;
		if (toolchain is AndroidProjectSubsystem)
			m_ProjectDir = (toolchain as AndroidProjectSubsystem).ProjectName;
		else
			throw new Exception("vs-android builder can only be used with Android projects!");
	}

	public string[] ExtraDirectories{get {return null;}}

	public bool IsEnabled
	{
		get { return true; }
	}

	public TriState DebugMode
	{
		// The settings' IsDebugConfiguration is not consulted, so debug mode is always reported as
		// unknown.
		get { return TriState.Unknown; }
	}

	#region IBuildStepHost implementation
	public string OutputDirectory
	{
		get {return m_ProjectDir;}
	}

	public string[] GetDependencies(ProjectContext4 backend)
	{
		return null;
	}

	public BuildRunner GetEnvironment(ProjectContext4 backend)
	{
		// Without the Debugger feature the user gets an error and the build is cancelled through
		// OperationCanceledException.
		if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Debugger, false))
		{
			MessageDialogs.ShowError("Your edition of VisualGDB does not support Android projects.", new object[0]);
			throw new System.OperationCanceledException();
		}

		return new VSAndroidJalsaVioProvider(backend, m_Settings);
	}


	public void Dispose ()
	{
	}

	public string ComputeCommand (IRemoteSession session, VariableManager variables, SourceDirMapping map, IDELevelProjectInfoForBuilding launchConfigForDefaultEntrypoint)
	{
		return null;
	}

	/// <summary>
	/// No property pages are added for this builder.
	/// </summary>
	public void Apply (IDataSink pages)
	{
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

	public BSPEngine.ToolchainKey ToolchainKey {
		get {
			return new BSPEngine.ToolchainKey();
		}
	}

	public ConfigurationSettings GetCompilerSpecs(ProjectContext4 backend)
	{
		return null;
	}

	public IToolchainConfigurator CreateStep(ProjectContext4 backend, IBuildContext2 context, object tag)
	{
		return null;
	}

	public string GetManifestPath(VariableManager variables)
	{
		// Unlike the ndk-build host, the path is only variable-expanded rather than looked up as a
		// local file.
		return variables.ExpandVariables(Path.Combine(m_ProjectDir, "AndroidManifest.xml"));
	}

	public string GetNdkPath(ProjectContext4 backend)
	{
		return null;
	}

	public string OutputDirectory2
	{
		// Outputs are expected under the project's bin folder.
		get { return Path.Combine(m_ProjectDir, "bin"); }
	}

	public bool SupportsDebugSymbols
	{
		get { return false; }
	}
	#endregion
}

class VSAndroidJalsaVioProvider : BuildInstanceBase, BuildRunner, IDisposable
{
	VSAndroidBuildSubsystemSettings m_Settings;

	public VSAndroidJalsaVioProvider(ProjectContext4 backend, VSAndroidBuildSubsystemSettings settings) : base(backend)
	{
		this.m_Settings = settings;
	}

	public bool Build(bool clean, System.Threading.EventWaitHandle cancelEvent)
	{
		return true;
	}

	public bool Clean(System.Threading.EventWaitHandle cancelEvent)
	{
		return true;
	}

	public void Dispose()
	{ 
	}

	public bool IsSupported
	{
		get { return true; }
	}

	public IMakeFileUpdater CreateMakeFileUpdater(string outputMakefile)
	{
		return new AndroidMakeFileUpdater.AndroidMakeFileUpdaterFactory(null, null);
	}

	/// <summary>
	/// Uses the same algorithm as the MS provider: configuration defaults first, then per-file
	/// overlays kept only when they differ. Exceptions are swallowed per file and for the
	/// enumeration as a whole.
	/// </summary>
	public static GalleRio.CppEngine.JalsaVioProfile BuildJalsaVioProfile(IVCProject project, IVCConfiguration fallbackConfig)
	{
		VSIncludeSettings fallbackCl = VSIncludeSettings.ReadFromConfiguration(fallbackConfig);
		List<KeyValuePair<string, VSIncludeSettings>> preconfiguredFileFlags = new List<KeyValuePair<string, VSIncludeSettings>>();

		try
		{
			string platformName = fallbackConfig.NameIncludingPlatform;

			foreach (var f in project.AllFileObjects)
			{
				try
				{
					// The extension check is case-insensitive, so "util.CC" counts as a source
					// while headers are skipped.
					string ext = Path.GetExtension(f.FullPath).ToLower();
					if (ext != ".c" && ext != ".cpp" && ext != ".cc" && ext != ".cxx")
						continue;

					var flags = VSIncludeSettings.ReadFromProjectFile(fallbackCl, f, platformName);
					// Struct equality compares field by field, so files matching the configuration
					// get no override entry.
					if (!flags.Equals(fallbackCl))
						preconfiguredFileFlags.Add(new KeyValuePair<string, VSIncludeSettings>(f.FullPath, flags));
				}
				catch
				{
				}
			}
		}
		catch
		{
		}

		GalleRio.CppEngine.JalsaVioProfile result = new GalleRio.CppEngine.JalsaVioProfile();
		result.Timestamp = DateTime.Now;
		// C and C++ share one default flag set.
		result.DefaultCFLAGS = fallbackCl.ToCompilerFlags();
		result.DefaultCXXFLAGS = fallbackCl.ToCompilerFlags();
		result.DependenciesRelativeToProject = new string[] { Path.GetFileName(project.FullPath) };

		string projPath = Path.GetDirectoryName(project.FullPath);

		// Each override entry stores the file path relative to the project's directory.
		result.PerFileConfigurations = new GalleRio.CppEngine.JalsaVioProfile.PerFileConfiguration[preconfiguredFileFlags.Count];
		for (int i = 0; i < preconfiguredFileFlags.Count; i++)
			result.PerFileConfigurations[i] = new GalleRio.CppEngine.JalsaVioProfile.PerFileConfiguration()
			{
				FilePathRelativeToProject = PathUtils.GetSmartRelativeToDir(projPath, preconfiguredFileFlags[i].Key, false),
				CompilerArgumentsOverride = preconfiguredFileFlags[i].Value.ToCompilerFlags().ToFlagCollection()
			};

		return result;
	}

	/// <summary>
	/// A value type, so the copies made in ReadFromProjectFile never alter the configuration
	/// defaults.
	/// </summary>
	private struct VSIncludeSettings
	{
		public string IncludePath, GccToolchainIncludes, AdditionalIncludeDirectories, AdditionalUserIncludeDirectories;
		public string SystemPreprocessorDefinitions, PreprocessorDefinitions;

		public GalleRio.CppEngine.CompilerFlagChunkForJalsaVio ToCompilerFlags()
		{
			// Emits include directories first and defines last. With IncludePath "a\inc" and
			// PreprocessorDefinitions "DEBUG;X=1", the flags are -Ia/inc, -DDEBUG and -DX=1.
			List<string> flags = new List<string>();
			ParseDirectoryFlags(flags, IncludePath, "-I");
			ParseDirectoryFlags(flags, AdditionalIncludeDirectories, "-I");
			ParseDirectoryFlags(flags, AdditionalUserIncludeDirectories, "-I");
			ParseDirectoryFlags(flags, GccToolchainIncludes, "-I");
			ParseDirectoryFlags(flags, SystemPreprocessorDefinitions, "-D");
			ParseDirectoryFlags(flags, PreprocessorDefinitions, "-D");

			return new GalleRio.CppEngine.CompilerFlagChunkForJalsaVio(flags);
		}

		private void ParseDirectoryFlags(List<string> dest, string sourceFlags, string prefix, string suffix = "")
		{
			// A null value contributes nothing. Otherwise backslashes become '/', the value is
			// split on ';' and empty entries are dropped, so "x;;y" gives two flags.
			if (sourceFlags == null)
				return;

			string[] dirs = sourceFlags.Replace('\\', '/').Split(';');
			foreach (var d in dirs)
			{
				if (d != "")
					dest.Add(prefix + d + suffix);
			}
		}

		public static VSIncludeSettings ReadFromConfiguration(IVCConfiguration c)
		{
			// Each read has its own try block, so a failed read just leaves that field null, which
			// ToCompilerFlags skips.
			VSIncludeSettings result = new VSIncludeSettings();
			try
			{
				result.IncludePath = c.ExpandMacros("$(IncludePath)");
			}
			catch { }
			try
			{
				result.GccToolchainIncludes = c.ExpandMacros("$(GccToolchainIncludes)");
			}
			catch { }
			try
			{
				result.AdditionalIncludeDirectories = c.GetCustomPropertyValue("CL", "AdditionalIncludeDirectories", true);
			}
			catch { }
			try
			{
				result.AdditionalUserIncludeDirectories = c.GetCustomPropertyValue("CL", "AdditionalUserIncludeDirectories", true);
			}
			catch { }
			try
			{
				result.SystemPreprocessorDefinitions = c.GetCustomPropertyValue("CL", "SystemPreprocessorDefinitions", true);
			}
			catch { }
			try
			{
				result.PreprocessorDefinitions = c.GetCustomPropertyValue("CL", "PreprocessorDefinitions", true);
			}
			catch { }
			return result;
		}

		public static VSIncludeSettings ReadFromProjectFile(VSIncludeSettings fallback, IProjectFile f, string platformName)
		{
			// Copies the configuration settings and replaces only the four per-file properties.
			// IncludePath and GccToolchainIncludes always come from the configuration, and a
			// failed read keeps the fallback value.
			VSIncludeSettings result = fallback;
			try
			{
				result.AdditionalIncludeDirectories = f.GetCustomPropertyValue(platformName, "AdditionalIncludeDirectories");
			}
			catch { }
			try
			{
				result.AdditionalUserIncludeDirectories = f.GetCustomPropertyValue(platformName, "AdditionalUserIncludeDirectories");
			}
			catch { }
			try
			{
				result.SystemPreprocessorDefinitions = f.GetCustomPropertyValue(platformName, "SystemPreprocessorDefinitions");
			}
			catch { }
			try
			{
				result.PreprocessorDefinitions = f.GetCustomPropertyValue(platformName, "PreprocessorDefinitions");
			}
			catch { }
			return result;
		}
	}
}
