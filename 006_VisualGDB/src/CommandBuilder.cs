/*
 * Builds one shell command line from a command, its environment and flags, wrapping it from the
 * inside out. It quotes the command, then adds sourced setup files, stdin text, environment
 * assignments, an optional sudo wrapper, `stty -echo` and finally `cd`. The result comes back in a
 * `CommandParts` with the sudo token and terminal type.
 */
using System.Linq;
using System.Text;
using ZalmeZa.Commands;
using VisualGDBExtensibility;

class CommandBuilder  
{
	protected static CommandParts BuildCommand(string command, string stdinString, string workingDir, ExpandedEnvironment environment, 
		CommandFlags flags, bool isElevated, RemoteSession envRetriever)
	{
		string term = null;
		bool noEcho = false;
		if((flags & CommandFlags.EnableTerminalEmulation) != 0)
		{
			term = "xterm";
			if((flags & CommandFlags.DisableCharacterEchoing) != 0)
				noEcho = true;
		}

		// A null command becomes empty. A lone `${...}` with no spaces, or any text containing
		// '=', stays bare. Anything else is double-quoted, so `ls -l` becomes `"ls -l"`.
		string finalCmd = (command == null)? "" : (
			(command.StartsWith("${") && command.EndsWith("}") && !command.Contains(" ")) || command.Contains("=")) ? command : "\"" + command + "\"";
		if(environment != null && environment.EnvironmentSetupFiles != null)
		{
			var setupFiles = environment?.EnvironmentSetupFiles;
			if (setupFiles != null)
				foreach (string file in Enumerable.Reverse(setupFiles))
					finalCmd = "source \"" + file + "\" && " + finalCmd;
		}
		if(!string.IsNullOrEmpty(stdinString))
			finalCmd = finalCmd + " " + stdinString;
		

		string sudoSession = null;
		var modifiedEnvVars = new StringBuilder();
		if (environment?.Records != null)
			foreach(var record in environment.Records)
				modifiedEnvVars.Append(RemoteFileSystem.GetModifiedEnvironmentExecCommand(envRetriever, record.VariableName, record.Value));
		SortOrder2 encoding = SortOrder2.Ascending;
		if (modifiedEnvVars.Length > 0)
			finalCmd = modifiedEnvVars + finalCmd;
		if((flags & CommandFlags.UseSUDO) == CommandFlags.UseSUDO && !isElevated)
		{
			// A fresh GUID makes the password prompt and done markers in `WrapWithSudo` unique to
			// this call. Those markers are returned as `sudoToken`.
			sudoSession = System.Guid.NewGuid().ToString();
			finalCmd = WrapWithSudo(sudoSession, finalCmd);
			encoding = SortOrder2.Unsorted;
		}
		if(noEcho)
		{
			finalCmd = "stty -echo && " + finalCmd;
		}
		// `cd` is added last, so it runs before everything else, including sudo and `stty`.
		if(!string.IsNullOrEmpty(workingDir))
			finalCmd = string.Format("cd \"{0}\" && {1}", workingDir, finalCmd);
		return new CommandParts{commandText = finalCmd, executionMode = encoding, sudoToken = sudoSession, terminalType = term};
	}

	public static string WrapWithSudo(string sudoSession, string command)
	{
		// Each embedded `"` becomes `"\""`, which closes, escapes and reopens the `sh -c "..."`
		// string. `{0}` fills both the prompt and the done marker.
		return string.Format("sudo -S -p VisualGDB_SudoPassword_{0} sh -c \"echo VisualGDB_SudoDone_{0} && {1}\"", sudoSession, command.Replace("\"", "\"\\\"\""));
	}

	protected struct CommandParts
	{
		public string commandText;
		public SortOrder2 executionMode;
		public string sudoToken;
		public string terminalType;
	}
}
