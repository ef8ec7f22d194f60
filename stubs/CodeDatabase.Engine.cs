// Stand-in for the parts of the C++ engine that the libclang-based engine
// (009_CppLanguageService/src/CodeDatabase.Engine.cs, DirectoryMatcher.Engine.cs, ParsedTranslationUnit.Engine.cs)
// does not provide: header discovery (finding include folders for missing headers) and the static
// code analyzer's settings. These operations refuse with NotSupportedException, which the language
// service reports as an engine failure.
using System;

public partial class CodeDatabase
{
	static NotSupportedException EngineMissing()
	{
		return new NotSupportedException("Header discovery and code analysis are not part of this C++ engine");
	}

	/// <summary>The engine's header discovery state, serialized (not provided).</summary>
	public byte[] QueryHeaderDiscoveryState()
	{
		throw EngineMissing();
	}

	/// <summary>Restarts header discovery for the active file (not provided).</summary>
	public void p()
	{
		throw EngineMissing();
	}

	/// <summary>Cancels the running header search (not provided).</summary>
	public void f1()
	{
		throw EngineMissing();
	}

	/// <summary>The analyzer settings clang uses by default for the given flags (not provided).</summary>
	public object GetDefaultCodeAnalyzerSettings(string[] flags)
	{
		throw EngineMissing();
	}
}
