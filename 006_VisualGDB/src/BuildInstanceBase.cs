/*
 * Base class for build instances that keeps the project context given to it. The first
 * construction in the process also refreshes licensing, installs a command provider and may start
 * a background audit, then sets a static flag so later instances skip this work.
 */
using BSPEngine;
using BSPEngine.Eclipse;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Common_GUI;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.WPF;

class BuildInstanceBase
{
    protected readonly ProjectContext4 Services;
    protected BuildInstanceBase(ProjectContext4 core)
    {
        Services = core;
        if (!mInitialized)
        {
            LicenseManager2.Instance.Refresh();
            LicenseClient.Instance.InstallExternalCommandProvider(null);
            StartupChecker installer = new StartupChecker();
            // The audit starts only when not running as a debugger stub, in a console process, and
            // with no valid license.
            if(!LicenseClient.Instance.IsDebuggerStub && TrialClock.IsConsoleProcess && !LicenseManager2.Instance.IsLicensed)
            {
                installer.RunAuditInBackground();
            }
            mInitialized = true;
        }
    }
    static bool mInitialized = false;
    internal static TypeRegistrar SharedState = new TypeRegistrar();
}
