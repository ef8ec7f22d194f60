// Stand-in for the parser-backed half of the C++ engine (the code databases, header discovery and
// static analysis that the engine host process provides). That engine is not part of this build:
// these operations refuse with NotSupportedException, which the language service reports as an
// engine failure. See CodeDatabase.cs for the half that works without a parser.
using System;

public partial class CodeDatabase
{
	static NotSupportedException EngineMissing()
	{
		return new NotSupportedException("The C++ code database engine is not part of this build");
	}

	/// <summary>Creates the code database of one project (engine).</summary>
	internal DirectoryMatcher i(string databaseDirectory, string[] cFlags, string[] cxxFlags, object remoteFileCache, string projectName, bool routeLogEvents, bool isArduino)
	{
		throw EngineMissing();
	}

	/// <summary>The engine's header discovery state, serialized (engine).</summary>
	public byte[] QueryHeaderDiscoveryState()
	{
		throw EngineMissing();
	}

	/// <summary>Restarts header discovery for the active file (engine).</summary>
	public void p()
	{
		throw EngineMissing();
	}

	/// <summary>Cancels the running header search (engine).</summary>
	public void f1()
	{
		throw EngineMissing();
	}

	/// <summary>Memory use of the engine; with no engine loaded nothing is in use.</summary>
	public CodeDatabaseStatistics CollectPerformanceStatistics()
	{
		return new CodeDatabaseStatistics { Is64Bit = Environment.Is64BitProcess };
	}

	/// <summary>The analyzer settings clang uses by default for the given flags (engine).</summary>
	public object GetDefaultCodeAnalyzerSettings(string[] flags)
	{
		throw EngineMissing();
	}

	/// <summary>Makes the engine write a crash dump and start the reporter when it crashes (engine).</summary>
	public void SetupPostMortemDumpReporting(string dumpPath, string reporterPath)
	{
		throw EngineMissing();
	}
}
