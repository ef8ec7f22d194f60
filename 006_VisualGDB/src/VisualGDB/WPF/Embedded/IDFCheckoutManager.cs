/*
 * Finds or creates the virtual Python environment an ESP-IDF checkout needs. When the toolchain
 * manages Python environments, the environment sits under the Espressif tools folder, in a
 * subfolder named from the detected Python and ESP-IDF versions, and is built by the checkout's
 * idf_tools.py. Otherwise it sits in the checkout's python-env folder and is prepared from its
 * requirements files. In both cases installIfMissing decides whether a missing environment is
 * created silently, created after asking, or reported as an error; a declined prompt throws
 * OperationCanceledException.
 */
using ZalmeZa;
using ZalmeZa.Commands;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using VisualGDB.Backend;
using VisualGDB.WPF.Embedded;
using MeldeTia.Tools;

namespace VisualGDB.WPF.Embedded
{
	public static class IDFCheckoutManager
	{
		public const string PythonEnvSubdirectory = "python-env";
		/// <summary>
		/// Returns null instead of throwing when either version cannot be detected. For example,
		/// Python 3.11 and ESP-IDF 5.1 fill the {python} and {idf} placeholders of the configured
		/// subfolder format.
		/// </summary>
		private static PythonEnvironment ProvideVirtualPythonEnvironmentIDF5(EspressifToolchainInfo toolchainInfo, string idfPath, VisualGDBSettings.YesNoAsk installIfMissing, bool alwaysRebuild = false)
		{
			string toolsPath = Environment.GetEnvironmentVariable("IDF_TOOLS_PATH") ?? Environment.ExpandEnvironmentVariables("%USERPROFILE%\\.espressif");
			var regularPythonEnv = PythonEnvironments.EnsurePython(PythonEnvironments.PythonRequirements.None);
			string python = DetectPythonVersion(regularPythonEnv);
			string idf = DetectIDFVersion(idfPath);
			Logger.Logger4.Log("Checking ESP-IDF Python environment for Python " + python + " and ESP-IDF " + idf + " in " + idfPath + "...");

			if (python == null || idf == null)
				return null;

			var pythonEnvDir = Path.Combine(toolsPath,
				RegularExpressionCollection.Instance.ESPIDF.PythonEnvSubdirFormat.Replace("{idf}", idf).Replace("{python}", python));
			// PrepareMode.Never only opens the folder. The build is done below by idf_tools.py,
			// and the layout file is written only after that command has run.
			var env = regularPythonEnv.Prepare(pythonEnvDir, new EnvironmentLayout(), PythonEnvironment.PrepareMode.Never);
			Logger.Logger4.Log("Virtual Python environment in " + pythonEnvDir + ".");
			if (!env.IsUpToDate)
			{
				Logger.Logger4.Log("Marker file mismatches");
				// Ask shows a yes/no prompt and No throws. Any other value falls through to the
				// install without asking.
				switch (installIfMissing)
				{
					case VisualGDBSettings.YesNoAsk.Ask:
						if (!MessageDialogs.AskYesNo("The selected ESP-IDF checkout requires a Python environment in " + pythonEnvDir + ". Would you like to create it automatically?"))
							throw new OperationCanceledException();
						break;
					case VisualGDBSettings.YesNoAsk.No:
						throw new Exception("Missing Python environment in " + pythonEnvDir);
				}

				var cmd = regularPythonEnv.CreatePythonAction(Path.Combine(idfPath, "tools\\idf_tools.py") + " install-python-env", null, null);
				ProcessTaskRunner.RunCommandWithProgress(cmd, "Initializing Python Environment", "Failed to initialize virtual Python environment", null);
				env.WriteLayoutFile(null);
			}
			else
				Logger.Logger4.Log("Marker file matches");
			return env;
		}

		/// <summary>
		/// IDFVersionFile is a semicolon-separated list of paths relative to the checkout, and only
		/// the first file that exists is read. Later matching lines overwrite earlier ones; major
		/// "5" and minor "1" give "5.1". A missing file or a missing part is logged and gives null.
		/// </summary>
		private static string DetectIDFVersion(string idfPath)
		{
			try
			{
				var regexes = RegularExpressionCollection.Instance.ESPIDF;
				var files = regexes.IDFVersionFile.Split(';');

				foreach (var f in files)
				{
					string projectSetup = Path.Combine(idfPath, f);
					string major = null, minor = null;
					if (File.Exists(projectSetup))
					{
						var lines = File.ReadAllLines(projectSetup);
						RegexMatch match;
						foreach (var line in lines)
						{
							if ((match = regexes.IDFMajorVersion.Match(line)).Success)
								major = match.Groups[1].Value;
							if ((match = regexes.IDFMinorVersion.Match(line)).Success)
								minor = match.Groups[1].Value;
						}
						if (major == null)
							throw new Exception("No major version in " + projectSetup);
						if (minor == null)
							throw new Exception("No minor version in " + projectSetup);
						return major + "." + minor;
					}
				}
				throw new Exception("No version file in " + idfPath);
			}
			catch (Exception ex)
			{
				Logger.Logger4.LogException(ex, "failed to detect ESP-IDF version in " + idfPath);
				return null;
			}
		}

		/// <summary>
		/// Reads the product version stamped on the file named by the action's command, without
		/// running it. Product version 3.11.4 gives "3.11"; any failure is logged and gives null.
		/// </summary>
		private static string DetectPythonVersion(PythonEnvironment regularPythonEnv)
		{
			try
			{
				var path = regularPythonEnv.CreatePythonAction("--version", null, null).Command;
				var version = FileVersionInfo.GetVersionInfo(path);
				return string.Format("{0}.{1}", version.ProductMajorPart, version.ProductMinorPart);
			}
			catch (Exception ex)
			{
				Logger.Logger4.LogException(ex, "failed to detect Python version in " + regularPythonEnv.RootPath);
				return null;
			}
		}

		internal static PythonEnvironment ProvideVirtualPythonEnvironment(EspressifToolchainInfo toolchainInfo, string idfPath, VisualGDBSettings.YesNoAsk installIfMissing, bool alwaysRebuild = false)
		{
			if (toolchainInfo.ManagesPythonEnvironments)
				return ProvideVirtualPythonEnvironmentIDF5(toolchainInfo, idfPath, installIfMissing, alwaysRebuild);

			string checkoutDir = idfPath;
			if (!Directory.Exists(checkoutDir))
				throw new Exception("Missing " + checkoutDir);
			string pythonDir = Path.Combine(checkoutDir, PythonEnvSubdirectory);
			var statusChecker = PythonEnvironments.EnsurePython(PythonEnvironments.PythonRequirements.None);
			// Only requirement files that exist are kept, esp-idf\requirements.txt before
			// requirements.txt. The folder of the first one found becomes IDF_PATH, and the same
			// list is the layout passed to both Prepare calls.
			var reqs = new[] { "esp-idf\\requirements.txt", "requirements.txt" }.Select(f => Path.Combine(checkoutDir, f)).Where(File.Exists).ToArray();
			if (reqs.Length > 0)
				statusChecker.AddEnvironmentRecord("IDF_PATH", Path.GetFullPath(Path.GetDirectoryName(reqs[0])));
			var layout = EnvironmentLayout.ForFiles(reqs);
			// An environment returned by Auto mode is reused; a null result means it must be
			// built, subject to installIfMissing. With alwaysRebuild both the check and the prompt
			// are skipped.
			if (!alwaysRebuild)
			{
				var pickOld = statusChecker.Prepare(pythonDir, layout, PythonEnvironment.PrepareMode.Auto);
				if (pickOld != null)
					return pickOld;

				switch (installIfMissing)
				{
					case VisualGDBSettings.YesNoAsk.Ask:
						if (!MessageDialogs.AskYesNo("The selected ESP-IDF checkout does not have a virtual Python environment. Would you like to create it automatically?"))
							throw new OperationCanceledException();
						break;
					case VisualGDBSettings.YesNoAsk.No:
						throw new Exception("Missing Python environment in " + pythonDir);
				}
			}
			// Reached when a rebuild was requested or no usable environment was found.
			return statusChecker.Prepare(pythonDir, layout, PythonEnvironment.PrepareMode.CleanAndAlways);
		}
	}
}
