/*
 * Checks an ESP-IDF CMake project for five changes needed before unit tests can run, and applies
 * them if the user agrees. CheckAndPatchProject asks each IProjectPatch whether it NeedsPatch and
 * lists the Description of each one that does in a Yes/No warning box. On Yes it calls Apply on
 * each of them in list order, then saves all documents. Each patch works on its own source files,
 * sdkconfig options or build settings. Four of the five NeedsPatch checks catch exceptions, while
 * Apply throws when a required path, file or setting is missing.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MeldeTia.Tools;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.WPF;

static class UnitTestProjectPatcher
{
	/// <summary>
	/// Location under the toolchain directory where the test interface component is copied; the
	/// component patch looks for DravidorUnitTestInterface\CMakeLists.txt below it.
	/// </summary>
	public const string ComponentsSubdirectory = @"esp-idf\DravidorComponents";
	public const string ComponentsDirVariable = "DRAVIDOR_COMPONENTS_DIR";

	public static bool CheckAndPatchProject(EspIdfCMakeSubsystem project, out bool noAbortNeeded)
	{
		noAbortNeeded = false;
		IProjectPatch[] changesToApply;
		using (Logger.Logger4.OpenGlobalOperation("Checking whether ESP-IDF project needs patching to run tests", -1))
		{
			var alteratiosnToVerify = new IProjectPatch[]
			{
				new UnityIOOverridePatch(), new AppTraceConfigPatch(),
				new DravidorComponentPatch(), new AppMainUnitTestPatch(),
				new OutputDirectorySpacesPatch()
			};

			// Keeps only the patches whose check returns true, in the order listed above; Apply
			// later runs in this same order.
			changesToApply = alteratiosnToVerify.ArrayWhere(a => a.NeedsPatch(project));
			if (changesToApply.Length == 0)
			{
				// When nothing needs changing, returns true without showing any dialog.
				return true;
			}
		}

		// With two pending patches the text reads "...made to the project:", then a line of
		// "\tEnable app_trace API", then "\tRemove Spaces from Output Directory", then the closing
		// question.
		string message = $"In order to run unit tests, the following changes need to be made to the project:\r\n\t";
		message += string.Join("\r\n\t", changesToApply.ArraySelect(a => a.Description));
		message += $"\r\nDo you want to proceed with these changes?";

		AdvancedMessageBox msgBox = new AdvancedMessageBox(message, "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Warning,
			"Skip further configuration checks for this project", new AdvancedMessageBox.ButtonDescription[] { DialogResult.Yes, DialogResult.No });

		msgBox.ShowDialog();
		var ret = msgBox.PressedButtonResult;
		// Any result other than Yes, including closing the box, applies nothing and returns false.
		if (ret is DialogResult dr && dr == DialogResult.Yes)
		{
			foreach (var a in changesToApply)
				a.Apply(project);

			HostHelpers.AppServices.ProjectRegistry.SaveAllDocuments();
			return true;
		}

		return false;
	}

	/// <summary>
	/// Adds a weak attribute to the Unity I/O function declarations in the ESP-IDF Unity source
	/// file, which lets those functions be overridden.
	/// </summary>
	private class UnityIOOverridePatch : IProjectPatch
	{
		public string Description => "Allow overriding Unity I/O functions";

		public void Apply(EspIdfCMakeSubsystem project)
		{
			string espidf = project.ProjectModel?.EspIDFPath;
			// Apply throws where NeedsPatch returns true for the same missing path or file, so the
			// error surfaces only after the user agrees.
			if (espidf == null)
				throw new Exception("Could not determine ESP-IDF path");
			var target = Path.Combine(espidf, RegularExpressionCollection.Instance.ESPIDF.UnityIOFile);
			if (!File.Exists(target))
				throw new FileNotFoundException($"Missing {target}");
			var source = HostHelpers.AppServices.ProjectRegistry.OpenFile(target, -1, -1, ExportFlags.Source);
			var lines = source.ListNames() ?? throw new Exception($"Failed to read {target}");
			for (int i = 0; i < lines.Length; i++)
			{
				var m = RegularExpressionCollection.Instance.ESPIDF.UnityIOFunction.Match(lines[i]);
				if (m.Success)
				{
					var f = m.Groups[RegularExpressionCollection.Instance.ESPIDF.UnityIOFunction.PrimaryIndex];
					// The matched group's own text is dropped: with a group at index 5 and length
					// 6, the new line is the first 5 characters, then the attribute, then
					// everything from index 11 on.
					var replacement = lines[i].Substring(0, f.Index) + " __attribute__((weak)) " + lines[i].Substring(f.Index + f.Length);
					source.SetComment(i, replacement);
				}

			}
		}

		public bool NeedsPatch(EspIdfCMakeSubsystem project)
		{
			string espidf = project.ProjectModel?.EspIDFPath;
			// A missing path or file counts as needing the patch.
			if (espidf == null)
				return true;
			var target = Path.Combine(espidf, RegularExpressionCollection.Instance.ESPIDF.UnityIOFile);
			if (!File.Exists(target))
				return true;
			var lines = File.ReadAllLines(target);
			// Returns true as soon as one line matches the function pattern; the same pattern
			// picks the lines that Apply rewrites.
			bool weak = lines.FirstOrDefault(l => RegularExpressionCollection.Instance.ESPIDF.UnityIOFunction.IsMatch(l)) != null;
			return weak;
		}
	}

	/// <summary>
	/// Brings the sdkconfig options named in SettingsRequiredForTests to the required state. A
	/// leading '!' means the option must be off; a plain name means it must be on.
	/// </summary>
	private class AppTraceConfigPatch : IProjectPatch
	{
		public string Description => "Enable app_trace API";

		public void Apply(EspIdfCMakeSubsystem project)
		{
			var sdk = project.ProjectModel?.SDKConfig ?? throw new Exception("Missing SDKConfig values");

			// For a list such as "!A;B", A is turned off only if it is enabled, and B is turned on
			// unless it is already enabled.
			foreach (var name in RegularExpressionCollection.Instance.ESPIDF.SettingsRequiredForTests.Split(';'))
			{
				// Both prefix characters are stripped to get the option name. Names starting with
				// '@' are still set here, although NeedsPatch skips them.
				string clean = name.TrimStart('!', '@');
				var setting = sdk.TryGetValue(clean);
				if (name.StartsWith("!"))
				{
					// A missing '!' option counts as disabled and is left alone, whereas a missing
					// required option is created as enabled.
					if (setting?.IsEnabled ?? false)
						sdk.SetValue(clean, KConfigValue.Create(false));
				}
				else if (setting?.IsEnabled != true)
					sdk.SetValue(clean, KConfigValue.Create(true));
			}

			// All changes are committed once, after every option has been handled.
			sdk.CommitChanges();
		}

		public bool NeedsPatch(EspIdfCMakeSubsystem project)
		{
			try
			{
				var sdk = project.ProjectModel?.SDKConfig ?? throw new Exception("Missing SDKConfig values");

				foreach (var name in RegularExpressionCollection.Instance.ESPIDF.SettingsRequiredForTests.Split(';'))
				{
					string clean = name.TrimStart('!', '@');
					//Some settings may exist with ESP32_ prefix in older versions.
					if (name.StartsWith("@"))
						continue;

					// The plain name is tried first, and the ESP32_ form only when the plain name
					// is missing; Apply uses only the plain name.
					var setting = sdk.TryGetValue(clean) ?? sdk.TryGetValue("ESP32_" + clean);
					if (name.StartsWith("!"))
					{
						if (setting?.IsEnabled == true)
							return true;
					}
					else if (setting?.IsEnabled != true)
						return true;
				}
				return false;
			}
			catch
			{
				// Any error, such as missing SDKConfig values, reports the patch as needed; the
				// component and app_main checks instead return false on errors.
				return true;
			}
		}
	}

	private class DravidorComponentPatch : IProjectPatch
	{
		public string Description => "Reference DravidorUnitTestInterface component";

		/// <summary>
		/// Text searched for in the main CMakeLists.txt, and also the title of the extra component
		/// directory entry.
		/// </summary>
		static string Variable => "$ENV{" + ComponentsDirVariable + "}".Replace('\\', '/');

		public void Apply(EspIdfCMakeSubsystem project)
		{
			string espidf = project.ManagedToolchain?.Location ?? throw new Exception("Missing toolchain directory");
			var target = Path.Combine(espidf, ComponentsSubdirectory);
			var cmakeTarget = Path.Combine(target, $"DravidorUnitTestInterface\\CMakeLists.txt");
			var componentsSource = HostHelpers.GetAssemblyRelativePath("ESPIDFComponents");

			bool failed = false;
			// The loop ends when the component CMakeLists.txt already exists, after one copy that
			// did not throw, or when the user picks Ignore. Retry repeats the copy, and Abort
			// rethrows the copy exception.
			while (!failed)
			{
				if (File.Exists(cmakeTarget))
					break;
				try
				{
					Directory.CreateDirectory(target);
					FileHelper.CopyDirectory(componentsSource, target, null);
				}
				catch
				{
					switch (MessageDialogs.AskAbortRetryIgnore($"Failed to copy {componentsSource} to {target}.\r\nPlease try copying it manually ({cmakeTarget} must exist)."))
					{
						case DialogResult.Abort:
							throw;
						case DialogResult.Retry:
							continue;
						case DialogResult.Ignore:
							failed = true;
							break;
					}
					continue;
				}
				break;
			}

			var commands = project.ProjectModelCache.GetExtraComponentDirs();
			string variable = Variable;
			// The entry is added only when no command already has this title, so applying the
			// patch twice adds nothing more.
			if (commands.Commands.FirstOrDefault(c => c.Title == variable) == null)
				commands.Find(null, ExecutionMode.Parallel, variable);
		}

		public bool NeedsPatch(EspIdfCMakeSubsystem project)
		{
			// True when the main CMakeLists.txt is missing or lacks the variable, or when the
			// copied component is missing; any exception gives false.
			try
			{
				var mainDir = project.ProjectModel?.SystemSpecificMainDirectory ?? throw new Exception("Unknown main source directory");
				var listFile = Path.Combine(mainDir, "CMakeLists.txt");
				if (!File.Exists(listFile))
					return true;

				if (!File.ReadAllText(listFile).Contains(Variable))
					return true;

				string espidf = project.ManagedToolchain?.Location ?? throw new Exception("Missing toolchain directory");
				var target = Path.Combine(espidf, ComponentsSubdirectory);
				var cmakeTarget = Path.Combine(target, $"DravidorUnitTestInterface\\CMakeLists.txt");
				if (!File.Exists(cmakeTarget))
					return true;

				return false;
			}
			catch
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Inserts an include of the interface header and a call to the test runner, guarded by #ifdef
	/// BUILDING_UNIT_TESTS, at the start of app_main() in the main source file.
	/// </summary>
	private class AppMainUnitTestPatch : IProjectPatch
	{
		const string RunUnitTestsFunction = "RunUnitTestsSelectedInIDE";
		const string HeaderFile = "DravidorUnitTestInterface.h";
		const string BuildTag = "BUILDING_UNIT_TESTS";

		public string Description => $"Call {RunUnitTestsFunction}() from app_main()";

		private string GetMainSourceFile(EspIdfCMakeSubsystem project)
		{
			var sources = project.ProjectModel.MainTarget?.Sources.Sources;
			// With exactly one source file, that file is taken as the main one without being read.
			if (sources != null && sources.Length == 1)
				return sources[0]?.Path.FileName;

			//We need to auto-detect the main source file.
			var appMain = RegularExpressionCollection.Instance.ESPIDF.APPMainFunction;
			// Otherwise the first file with a line matching the app_main pattern is chosen;
			// unreadable files are skipped, and null means no file matched.
			foreach (var sourceFile in sources.EnsureNotNull())
			{
				try
				{
					var lines = File.ReadAllLines(sourceFile.Path.FileName);
					foreach (var line in lines)
						if (appMain.IsMatch(line))
							return sourceFile.Path.FileName;
				}
				catch
				{
				}
			}

			return null;
		}

		public void Apply(EspIdfCMakeSubsystem project)
		{
			string file = GetMainSourceFile(project) ?? throw new Exception("Failed to locate main source file. Please try manually calling RunUnitTestsSelectedInIDE() from app_main().");
			var source = HostHelpers.AppServices.ProjectRegistry.OpenFile(file, -1, -1, ExportFlags.Source);

			var appMain = RegularExpressionCollection.Instance.ESPIDF.APPMainFunction;
			var lines = source.ListNames().ToList();

			// lastHeaderLine is the last #include before the first other non-blank line; -1 places
			// the new include at index 0.
			int lastHeaderLine = -1;
			bool hadCode = false;

			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].Trim().StartsWith("#include") && !hadCode)
					lastHeaderLine = i;
				else if (lines[i].Trim() != "")
					hadCode = true;

				var m = appMain.Match(lines[i]);
				if (m.Success)
				{
					// Skips lines holding only spaces, tabs or braces, so i stops at the first
					// statement of the body.
					for (i++; i < lines.Count && lines[i].Trim(' ', '\t', '{') == ""; i++)
					{
					}

					// For the lines "#include <stdio.h>", "", "void app_main()", "{", "  foo();",
					// app_main matches at 2 and i stops at 4. The writes then go to indices 1, 5,
					// 6 and 7; the ++i adds the one line placed at index 1.
					source.SetValueAt(lastHeaderLine + 1, $"#include <{HeaderFile}>");
					source.SetValueAt(++i, "#ifdef " + BuildTag);
					source.SetValueAt(++i, $"\t{RunUnitTestsFunction}();");
					source.SetValueAt(++i, "#endif");
					return;
				}
			}

			// Reached only when no line matches the app_main pattern.
			throw new Exception($"Failed to locate app_main(). Please try manually calling RunUnitTestsSelectedInIDE() from app_main().");
		}

		public bool NeedsPatch(EspIdfCMakeSubsystem project)
		{
			try
			{
				var sources = project.ProjectModel.MainTarget?.Sources.Sources;
				foreach (var sourceFile in sources.EnsureNotNull())
				{
					try
					{
						string text = File.ReadAllText(sourceFile.Path.FileName);
						// Any readable source that mentions the function name counts as already
						// patched. Read errors skip that file, and an outer error reports no patch
						// needed.
						if (text.Contains(RunUnitTestsFunction))
							return false;
					}
					catch
					{
					}
				}
				return true;
			}
			catch
			{
				return false;
			}
		}
	}

	private class OutputDirectorySpacesPatch : IProjectPatch
	{
		public string Description => "Remove Spaces from Output Directory";

		public void Apply(EspIdfCMakeSubsystem project)
		{
			CMakeBuildSubsystemSettings cmake = (project.ProjectSettings2?.Build as CMakeBuildSubsystemSettings) ?? throw new Exception("Failed to locate build settings object");
			if (cmake.BinaryDirectory == null)
				throw new Exception("Build subdirectory undefined");
			// Every occurrence of the macro in the directory string is replaced, and then the
			// project is reloaded.
			cmake.BinaryDirectory = cmake.BinaryDirectory.Replace("$(ConfigurationName)", "$(ConfigurationName.defuse)");
			project.Reload();
		}

		public bool NeedsPatch(EspIdfCMakeSubsystem project)
		{
			try
			{
				string dir = (project.ProjectSettings2?.Build as CMakeBuildSubsystemSettings)?.BinaryDirectory;
				if (dir == null)
					return false;
				// Only a directory containing the plain $(ConfigurationName) macro needs the
				// patch; a missing CMake settings object or directory gives false.
				if (dir.Contains("$(ConfigurationName)"))
					return true;
				return false;
			}
			catch
			{
				return false;
			}
		}
	}

	/// <summary>
	/// CheckAndPatchProject calls NeedsPatch on every patch first, and calls Apply only on those
	/// that returned true and only after the user agrees. Description is the line shown to the
	/// user.
	/// </summary>
	private interface IProjectPatch
	{
		string Description { get; }
		void Apply(EspIdfCMakeSubsystem project);
		bool NeedsPatch(EspIdfCMakeSubsystem project);
	}
}
