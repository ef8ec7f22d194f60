using System.Collections.Generic;
using System.Linq;
using Dravidor.PropertyEngine;
using ZalmeZa.Commands;

/// <summary>
/// The CMake target whose structured properties are read or edited, as the statement selectors
/// and list editors see it: the statement that defines it, the other statements it references,
/// its backtrace, the folder its relative paths start from, the host the files live on and the
/// variables its rule definition expands in file patterns.
/// </summary>
public class BacktraceContext
{
	/// <summary>The name the target has in its statements.</summary>
	public readonly string TargetName;

	/// <summary>The statements CMake reports as leading to the target, innermost first; null when unknown.</summary>
	public readonly TargetBacktraceEntry[] Backtrace;

	/// <summary>The statement that defines the target.</summary>
	public readonly StatementReference2 PrimaryTarget;

	/// <summary>The statements of the targets this one references (its libraries and frameworks).</summary>
	public readonly StatementReference2[] References;

	/// <summary>The host the project lives on; null or not valid for a local project.</summary>
	public readonly RemoteHostSettings RemoteHost;

	/// <summary>The target's source directory: relative paths in its properties start here.</summary>
	public readonly string BaseDirectory;

	/// <summary>The rule definition's variables with the target name filled in; null when the rule has none.</summary>
	public readonly Dictionary<string, string> Variables;

	public BacktraceContext(string targetName, TargetBacktraceEntry[] backtrace, StatementReference2 primaryTarget, StatementReference2[] references, RemoteHostSettings remoteHost, string baseDirectory, Dictionary<string, string> variables)
	{
		TargetName = targetName;
		Backtrace = backtrace;
		PrimaryTarget = primaryTarget;
		References = references;
		RemoteHost = remoteHost;
		BaseDirectory = baseDirectory;
		Variables = variables;
	}

	/// <summary>The defining statement followed by the referenced ones.</summary>
	public IEnumerable<StatementReference2> AllTargets => new[] { PrimaryTarget }.Concat(References ?? new StatementReference2[0]);

	public override string ToString() => TargetName;
}
