using System;
using System.Linq;
using ZalmeZa.Commands;

/// <summary>
/// CMake could not give the project's code model: either configuring failed (CMake ran; its
/// output and command line are kept so the user sees why), or the CMake in use does not support
/// the way the code model is queried (its server mode needs CMake 3.8 or later).
/// </summary>
public class CMakeConfigurationException : Exception
{
	/// <summary>True when CMake ran and configuring failed; false when the CMake version is too old for the query.</summary>
	public readonly bool ConfigurationFailed;
	/// <summary>CMake's output; null when not captured.</summary>
	public readonly string[] OutputLines;
	/// <summary>The command line CMake was run with; null when not known.</summary>
	public readonly CommandLineAction Command;
	/// <summary>What else is known about the failure; null for none.</summary>
	public readonly string Details;

	/// <summary>The last lines of the output that the message quotes.</summary>
	const int QuotedLines = 10;

	public CMakeConfigurationException(bool configurationFailed, string[] outputLines, CommandLineAction command, string details)
		: base(BuildMessage(configurationFailed, outputLines, details))
	{
		ConfigurationFailed = configurationFailed;
		OutputLines = outputLines;
		Command = command;
		Details = details;
	}

	static string BuildMessage(bool configurationFailed, string[] outputLines, string details)
	{
		string message = configurationFailed
			? "CMake failed to configure the project"
			: "The CMake version in use does not support the CMake server mode. CMake 3.8 or later is required";
		if (!string.IsNullOrEmpty(details))
			message += ": " + details;

		var lines = (outputLines ?? new string[0]).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
		if (lines.Length > 0)
			message += Environment.NewLine + string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Length - QuotedLines)));
		return message;
	}
}
