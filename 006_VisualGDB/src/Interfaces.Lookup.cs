/*
 * Declares small contracts: an action handler with a status and a Begin/Finish pair, a request
 * identified by a string, a write-only zoom flag, a resolver over project settings, an
 * integer-keyed text lookup, and a test runner.
 */
using System;
using System.Collections.Generic;

internal interface IActionHandler
{
	StatusUpdate Status { get; }
	void Begin();
	void Finish();
}

public interface BuildRequest3
{
	string UniqueID { get; }
}

internal interface IViewModelHost
{
	/// <summary>
	/// The property has only a setter, so code holding this interface can push the value but never
	/// read it back.
	/// </summary>
	bool CanZoomOut { set; }
}

public interface IResolver2
{
	bool Check(IProjectSettingsProvider2 settings, string name, bool flag);
	string GetName(IProjectSettingsProvider2 settings);
	/// <summary>
	/// Both the path and the name are passed by ref, so Resolve may replace either one in the
	/// caller's variables.
	/// </summary>
	void Resolve(IProjectSettingsProvider2 settings, ref FilePath path, ref string name);
}

public interface ITextLookup : IAddressResolver
{
	string Translate(int id);
}

internal interface ITestRunner : IRemoteSession, IResourceHolder, IDisposable
{
	IProgressReporter Execute(ProjectContext4 context, VisualGDB.TestEngine.TestFrameworkDefinition.TestPlatform platform, IEnumerable<TestCaseInfo> tests);
}
