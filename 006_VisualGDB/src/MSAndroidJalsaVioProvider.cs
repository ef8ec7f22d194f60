/*
 * Provides a build runner whose Build and Clean do nothing and report success, plus a static
 * BuildJalsaVioProfile that turns Visual C++ project settings into compiler flags for the code
 * engine. The profile reads configuration-wide include paths, defines, precompiled header and
 * architecture into an MSIncludeSettings value. It then overlays per-file properties for each C or
 * C++ source and keeps only files whose result differs. ToCompilerFlags renders both the default
 * and each override into flag lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend;
using ZalmeZa.Commands;
using GalleRio;
using VisualGDBProjectHelpers;
using System.Threading;
using VisualGDBExtensibility;
using BSPEngine;
using VisualGDB.Backend.Subsystems.Build;
using MeldeTia.Tools;

class MSAndroidJalsaVioProvider : BuildInstanceBase, BuildRunner, IDisposable
{
	MSAndroidBuildSubsystemSettings m_Settings;

	public MSAndroidJalsaVioProvider(ProjectContext4 backend, MSAndroidBuildSubsystemSettings settings)  : base(backend)
	{
		this.m_Settings = settings;
	}

	public bool Build(bool clean, EventWaitHandle cancelEvent)
	{
		return true;
	}

	public bool Clean(EventWaitHandle cancelEvent)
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
	/// Failures are swallowed at two levels. A file whose settings cannot be read is skipped, and
	/// an error while enumerating files stops collection, but the profile is still built from the
	/// files gathered so far.
	/// </summary>
	public static GalleRio.CppEngine.JalsaVioProfile BuildJalsaVioProfile(IVCProject project, IVCConfiguration fallbackConfig)
	{
		MSIncludeSettings fallbackCl = MSIncludeSettings.ReadFromConfiguration(fallbackConfig);
		List<KeyValuePair<string, MSIncludeSettings>> preconfiguredFileFlags = new List<KeyValuePair<string, MSIncludeSettings>>();

		try
		{
			string platformName = fallbackConfig.NameIncludingPlatform;

			foreach (var f in project.AllFileObjects)
			{
				try
				{
					// The check is case-insensitive, so "Main.CPP" is included while headers and
					// other files are skipped.
					string ext = Path.GetExtension(f.FullPath).ToLower();
					if (ext != ".c" && ext != ".cpp" && ext != ".cc" && ext != ".cxx")
						continue;

					var flags = MSIncludeSettings.ReadFromProjectFile(fallbackCl, f, platformName);
					// Struct equality compares field by field, so a file whose per-file properties
					// match the configuration gets no override and uses the defaults.
					if (!flags.Equals(fallbackCl))
						preconfiguredFileFlags.Add(new KeyValuePair<string, MSIncludeSettings>(f.FullPath, flags));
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
		// C and C++ sources share the same default flags.
		result.DefaultCFLAGS = fallbackCl.ToCompilerFlags();
		result.DefaultCXXFLAGS = fallbackCl.ToCompilerFlags();
		result.DependenciesRelativeToProject = new string[] { Path.GetFileName(project.FullPath) };

		string projPath = Path.GetDirectoryName(project.FullPath);

		// One entry per overridden file, with its path made relative to the project's directory.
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
	/// A value type, so assigning it copies all fields, and per-file overlays never change the
	/// configuration defaults.
	/// </summary>
	private struct MSIncludeSettings
	{
		public string IncludePath, GccToolchainIncludes, AdditionalIncludeDirectories, AdditionalUserIncludeDirectories;
		public string SystemPreprocessorDefinitions, PrecompiledHeaderFile, PreprocessorDefinitions, ProcessorArchitecture;

		public GalleRio.CppEngine.CompilerFlagChunkForJalsaVio ToCompilerFlags()
		{
			List<string> flags = new List<string>();
			// Flags come out in a fixed order: include directories, then defines, then the forced
			// precompiled header, an architecture define and __ANDROID__.
			ParseDirectoryFlags(flags, IncludePath, "-I");
			ParseDirectoryFlags(flags, AdditionalIncludeDirectories, "-I");
			ParseDirectoryFlags(flags, AdditionalUserIncludeDirectories, "-I");
			ParseDirectoryFlags(flags, GccToolchainIncludes, "-I");
			ParseDirectoryFlags(flags, SystemPreprocessorDefinitions, "-D");
			ParseDirectoryFlags(flags, PreprocessorDefinitions, "-D");


			if (!string.IsNullOrEmpty(PrecompiledHeaderFile))
			{
				flags.Add("-include");
				flags.Add(PrecompiledHeaderFile);
			}

			// Maps the architecture to the matching compiler define; for example, "arm64" adds
			// -D__aarch64__. Any other value, including null, adds none.
			switch (ProcessorArchitecture)
			{
				case "x86":
					flags.Add("-D__i386__");
					break;
				case "arm":
					flags.Add("-D__arm__");
					break;
				case "x64":
					flags.Add("-D__x86_64__");
					break;
				case "arm64":
					flags.Add("-D__aarch64__");
					break;
			}

			flags.Add("-D__ANDROID__");

			return new GalleRio.CppEngine.CompilerFlagChunkForJalsaVio(flags);
		}

		private void ParseDirectoryFlags(List<string> dest, string sourceFlags, string prefix, string suffix = "")
		{
			// A null list contributes nothing. Otherwise backslashes become forward slashes,
			// entries are split on ';' and empty ones are dropped, so "inc\a;;inc\b" with "-I"
			// gives "-Iinc/a" and "-Iinc/b". Defines go through the same conversion.
			if (sourceFlags == null)
				return;

			string[] dirs = sourceFlags.Replace('\\', '/').Split(';');
			foreach (var d in dirs)
			{
				if (d != "")
					dest.Add(prefix + d + suffix);
			}
		}

		public static MSIncludeSettings ReadFromConfiguration(IVCConfiguration c)
		{
			// Each property is read in its own try block, so one failed read only leaves that
			// field null, which ToCompilerFlags then skips.
			MSIncludeSettings result = new MSIncludeSettings();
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
				result.PrecompiledHeaderFile = c.GetCustomPropertyValue("CL", "PrecompiledHeaderFile", true);
			}
			catch { }
			try
			{
				result.PreprocessorDefinitions = c.GetCustomPropertyValue("CL", "PreprocessorDefinitions", true);
			}
			catch { }
			try
			{
				result.ProcessorArchitecture = c.ExpandMacros("$(ProcessorArchitecture)");
			}
			catch { }
			return result;
		}

		public static MSIncludeSettings ReadFromProjectFile(MSIncludeSettings fallback, IProjectFile f, string platformName)
		{
			// Starts from a copy of the configuration settings and replaces only the four per-file
			// properties. Include path, toolchain includes, precompiled header and architecture
			// always come from the configuration, and a failed read keeps the fallback value.
			MSIncludeSettings result = fallback;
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
