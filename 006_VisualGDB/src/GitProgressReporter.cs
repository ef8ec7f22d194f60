/*
 * Turns Git output lines into task progress reports and finds git.exe. FindGitExecutable tries the
 * saved setting first, then each PATH directory. Only then does it apply the MissingGitBehavior
 * choice. That choice may return null, throw, or ask the user to pick the file and save it to
 * settings.
 */
using System;
using System.IO;
using Microsoft.Win32;
using VisualGDB.Backend;

static class GitProgressReporter {
	public static void ReportGitProgress(string line, IBuildTask context) {
		// The shortened text (the first 80 characters plus "...") is only for display; the pattern
		// still matches the full line.
		string shortLine = line;
		if (shortLine.Length > 80)
			shortLine = shortLine.Substring(0, 80) + "...";

		var match = RegularExpressionCollection.Instance.AuxiliaryTools.GitProgress.Match(line);
		if (match.Success) {
			// Group 1 is parsed as a percent out of 100, and int.Parse throws if the captured text
			// is not an integer.
			context.ReportTaskProgress(int.Parse(match.Groups[1].Value), 100, shortLine);
		} else
			context.ReportTaskProgress(shortLine);
	}

	public static string FindGitExecutable(MissingGitBehavior behavior) {
		if (!string.IsNullOrEmpty(HostHelpers.DefaultContext.AppSettings.Common.Tools.GitLocation) && File.Exists(HostHelpers.DefaultContext.AppSettings.Common.Tools.GitLocation))
			return HostHelpers.DefaultContext.AppSettings.Common.Tools.GitLocation;

		// A failure while checking one PATH entry is logged, and the loop goes on to the next
		// entry.
		foreach (var component in Environment.GetEnvironmentVariable("PATH").Split(';'))
			try {
				string name = Path.Combine(component, "git.exe");
				if (File.Exists(name) && !File.Exists(Path.Combine(component, "cygwin1.dll")))	//Avoid Cygwin's version of Git
					return name;
			} catch(Exception ex) {
				Logger.Logger6.LogException(ex, "failed to check git at " + component);
			}

		switch (behavior) {
			case MissingGitBehavior.ReturnNull:
				return null;
			case MissingGitBehavior.ThrowError:
				throw new Exception("Could not find the Git executable. Please specify it via the PATH variable of via VisualKernel settings.");
			// AskToLocate and any unlisted value land here. Declining throws
			// OperationCanceledException, and agreeing jumps into the Locate case.
			default:
				if (!MessageDialogs.AskWarning("Could not find the Git executable. Do you want to locate it now?"))
					throw new OperationCanceledException();
				goto case MissingGitBehavior.Locate;
			case MissingGitBehavior.Locate:
				OpenFileDialog ofd = new OpenFileDialog() { Title = "Locate Git", Filter = "Git|git.exe" };
				if(ofd.ShowDialog() != true)
					throw new OperationCanceledException();

				// Saving the chosen path lets later calls return it from the first settings check.
				HostHelpers.DefaultContext.AppSettings.Common.Tools.GitLocation = ofd.FileName;
				HostHelpers.DefaultContext.AppSettings.Save();
				return HostHelpers.DefaultContext.AppSettings.Common.Tools.GitLocation;
		}
	}

	public enum MissingGitBehavior {
		ReturnNull = 0,
		ThrowError = 1,
		AskToLocate = 2,
		Locate = 3,
	}
}
