using System;
using VisualTTY;

/// <summary>
/// Lets the package managers of the package tool (dpkg/apt, rpm/dnf/yum) query a machine through
/// a kernel build session: each command runs in the remote shell and its output comes back line
/// by line.
/// </summary>
internal class PackageQueryRequest : ISSHCommandRunner
{
	readonly IBuildSettingsAccess _Session;

	public PackageQueryRequest(IBuildSettingsAccess session)
	{
		_Session = session ?? throw new ArgumentNullException(nameof(session));
	}

	/// <summary>
	/// The command runs as one shell command line, so its redirections and pipes work; null when
	/// it gave no output at all.
	/// </summary>
	public string[] RunCommand(string command)
	{
		CommandResult2 result = _Session.CreateTask("sh", "-c '" + command.Replace("'", "'\\''") + "'");
		return result.StandardOutput?.Split('\n');
	}

	/// <summary>Linux build machines run Bourne-style shells.</summary>
	public SetenvSyntaxType SetenvSyntax => SetenvSyntaxType.Export;
}
