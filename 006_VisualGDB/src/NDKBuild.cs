using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

/// <summary>
/// Runs ndk-build on the makefiles of an Android project to read what they set: asking for the
/// DUMP_&lt;name&gt; target makes ndk-build print the value of that variable.
/// </summary>
public class NDKBuild
{
	readonly string _ProjectDirectory;
	readonly string _ExtraArguments;

	public NDKBuild(string projectDirectory, string extraArguments)
	{
		_ProjectDirectory = projectDirectory;
		_ExtraArguments = extraArguments;
	}

	/// <summary>
	/// The value the makefiles give the variable (null when ndk-build fails or prints nothing).
	/// Each switch is passed to ndk-build as NAME=1 or NAME=0; the ABI (APP_ABI) and platform
	/// (APP_PLATFORM), when given, as well. Every line ndk-build prints goes to the output handler.
	/// </summary>
	public string QueryVariable(string name, Dictionary<string, bool> switches, string abi, string platform, OutputLineHandler2 output)
	{
		var arguments = new StringBuilder();
		if (!string.IsNullOrEmpty(_ExtraArguments))
			arguments.Append(_ExtraArguments).Append(' ');
		foreach (var kv in switches ?? new Dictionary<string, bool>())
			arguments.Append(kv.Key).Append('=').Append(kv.Value ? "1" : "0").Append(' ');
		if (!string.IsNullOrEmpty(abi))
			arguments.Append("APP_ABI=").Append(abi).Append(' ');
		if (!string.IsNullOrEmpty(platform))
			arguments.Append("APP_PLATFORM=").Append(platform).Append(' ');
		arguments.Append("DUMP_").Append(name);

		var info = new ProcessStartInfo(NdkTools.NdkBuildPath, arguments.ToString())
		{
			WorkingDirectory = _ProjectDirectory,
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};

		var lines = new List<string>();
		using (var process = new Process { StartInfo = info })
		{
			process.OutputDataReceived += (s, e) =>
			{
				if (e.Data == null)
					return;
				lock (lines)
					lines.Add(e.Data);
				output?.Invoke(e.Data, VisualGDB.Backend.OutputLineType.Raw);
			};
			process.ErrorDataReceived += (s, e) =>
			{
				if (e.Data != null)
					output?.Invoke(e.Data, VisualGDB.Backend.OutputLineType.RawStderr);
			};
			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			process.WaitForExit();
			if (process.ExitCode != 0)
				return null;
		}

		string value = lines.LastOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim();
		return string.IsNullOrEmpty(value) ? null : value;
	}
}
