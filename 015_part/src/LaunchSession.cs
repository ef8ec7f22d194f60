/*
 * Launch session for a project: it derives a display name for the program from the build target
 * path and, on start, chooses between a high-level CMake or trace engine context and a plain
 * LaunchedSession. High-level parameters come from the launch options, or failing that from an
 * attribute on the debug settings type.
 */
using System;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

internal class LaunchSession : DebugSessionBase, ITestSession
{
	GDBSessionLaunchOptions _launchOptions;
	string _programName;

	public LaunchSession(ComEnumeratorBase enumerator, GDBSessionLaunchOptions options) : base(enumerator)
	{
		_launchOptions = options;
		try
		{
			VisualGDBProjectSettings2 settings = LaunchOptionsHelper.GetSettings(options);
			// Any failure while building the context or reading the target path is swallowed,
			// leaving _programName null.
			var buildContext = new BuildContext(settings, VisualGDBPackage.Instance.HostSettings, null, BuildContext.Mode.Default, BuildFlags.None, (IDELevelProjectInfoForBuilding)options.ProjectInfo, null);
			string fileName = Path.GetFileName(buildContext.GetTargetPath());
			if (fileName == null)
				_programName = "(executable)";
			else
			{
				// Everything up to the last '/' or '\' is dropped, so "bin/app" gives "app".
				int index = fileName.LastIndexOfAny(new char[] { '/', '\\' });
				if (index != -1)
					_programName = fileName.Substring(index + 1);
				else
					_programName = fileName;
			}
		}
		catch
		{
		}
	}

	protected override string ProgramName
	{
		get { return _programName; }
	}

	public void StartSession(ICompletionCallback callback)
	{
		VisualGDBProjectSettings2 settings = LaunchOptionsHelper.GetSettings(_launchOptions);
		GDBSessionLaunchOptions.HighLevelSessionParameters parameters = _launchOptions?.HighLevelParameters;
		if (parameters == null)
			parameters = SettingsUtils.GetAttribute<HighLevelParametersProviderAttribute>(settings.Debug, true)?.CreateParameters(settings.Debug);

		if (parameters != null)
		{
			var sessionContext = new HighLevelSessionContext(settings, VisualGDBPackage.Instance.HostSettings, _launchOptions, null, false);

			var cmakeParameters = parameters as GDBSessionLaunchOptions.CMakeDebugParameters;
			if (cmakeParameters != null)
			{
				callback.Invoke(new CMakeDebugEngineContext(sessionContext, cmakeParameters), null);
				return;
			}

			var traceParameters = parameters as GDBSessionLaunchOptions.TraceDebugParameters;
			if (traceParameters != null)
			{
				callback.Invoke(new TraceDebugEngineContext(sessionContext, traceParameters), null);
				return;
			}

			// Parameters of any other type are rejected instead of falling back to a plain launch.
			throw new NotSupportedException("Unknown high-level session settings");
		}

		callback.Invoke(new LaunchedSession(_launchOptions, settings), null);
	}
}
