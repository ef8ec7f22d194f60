namespace VisualTTY
{
	/// <summary>
	/// Runs one-off commands on the remote machine of a session, for tools such as the package
	/// manager that query the machine.
	/// </summary>
	public interface ISSHCommandRunner
	{
		/// <summary>Runs the command to completion and returns its output lines, or null when it could not be run.</summary>
		string[] RunCommand(string command);

		/// <summary>How the remote shell sets environment variables.</summary>
		SetenvSyntaxType SetenvSyntax { get; }
	}
}
