using System.Collections.Generic;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// What to run on a target: the program, its arguments, where and with which extra variables.
	/// </summary>
	public class ProcessLaunchParameters
	{
		public string Executable;
		public string Arguments;
		public string WorkingDirectory;
		public Dictionary<string, string> EnvironmentVariables;

		public ProcessLaunchParameters()
		{
		}

		public ProcessLaunchParameters(string executable, string arguments, string workingDirectory, Dictionary<string, string> environmentVariables)
		{
			Executable = executable;
			Arguments = arguments;
			WorkingDirectory = workingDirectory;
			EnvironmentVariables = environmentVariables;
		}
	}
}
