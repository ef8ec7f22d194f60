/*
 * Extension methods that run the mbed command-line script through a Python environment. The script
 * path is built under the environment's root folder, quoted, and put in front of the caller's
 * arguments. The result is either returned as an action or launched at once on an asynchronous
 * runner.
 */
using System.IO;
using ZalmeZa.Commands;

internal static class MbedExtensions
{
    public static CommandLineAction RunMbedCommand(this PythonEnvironment environment, string arguments, string directory = null, ModifiedEnvirionment modifiedEnvironment = null)
    {
        string scriptPath = GetMbedScriptPath(environment.RootPath);
        // The quotes keep a root path that contains spaces as a single argument for the Python
        // interpreter.
        return environment.CreatePythonAction("\"" + scriptPath + "\" " + arguments, directory, modifiedEnvironment);
    }

    public static AsyncCommandRunner ExecuteMbedCommand(this PythonEnvironment environment, string arguments, string directory, ControllerBase controller)
    {
        CommandLineAction action = RunMbedCommand(environment, arguments, directory, null);
        AsyncCommandRunner runner = new AsyncCommandRunner(action, controller, null, false, null, false);
        // The runner is started before it is returned, so callers get a command that is already
        // running.
        runner.Start();
        return runner;
    }

    public static void InstallMbedPackages(this PythonEnvironment environment)
    {
        environment.InstallPackages("mbed-cli", "Failed to install mbed packages", HelpLauncher.HelpTopic.PythonPackages);
    }

    internal static string GetMbedScriptPath(string rootPath)
    {
        // For example, a root of C:\Py gives C:\Py\lib\site-packages\mbed\mbed.py.
        return Path.Combine(rootPath, "lib\\site-packages\\mbed\\mbed.py");
    }

    public static bool IsMbedInstalled(this PythonEnvironment environment)
    {
        // A null environment or an empty root counts as not installed, and the disk is not
        // checked.
        if (string.IsNullOrEmpty(environment?.RootPath))
            return false;
        return File.Exists(GetMbedScriptPath(environment.RootPath));
    }
}
